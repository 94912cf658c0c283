-- Lying still: nothing can aim at its bearer. It gets up as its next turn opens.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:SetPassiveBattleVar("hide_targeting", true)
        self:registerHook("onTurnStart")
    end,
    onTurnStart = function(unit, self)
        unit:removeStatus("playing_dead")
    end
}
