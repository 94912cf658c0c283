-- Counts down at the end of each of its bearer's turns; at zero it goes off for 20 damage.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        if self:getRemainingTurns() <= 1 then unit:takeDamage(20) end
        self:decrement()
    end
}
