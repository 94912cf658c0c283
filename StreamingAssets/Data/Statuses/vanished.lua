-- Out of sight: nothing can aim at its bearer. One turn of it wears off as each of its bearer's
-- turns opens.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:SetPassiveBattleVar("hide_targeting", true)
        self:registerHook("onTurnStart")
    end,
    onTurnStart = function(unit, self)
        self:decrement()
    end
}
