-- Counts down at the end of each of its bearer's turns; at zero the bearer falls.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        if self:getRemainingTurns() <= 1 then unit:takeDamage(math.ceil(unit:getHP())) end
        self:decrement()
    end
}
