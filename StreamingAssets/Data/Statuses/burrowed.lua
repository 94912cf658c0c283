-- Underground: while it lasts nothing can pick the unit as a target.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:SetPassiveBattleVar("hide_targeting", true)
    end
}
