-- Heals 5 HP at the end of each of its bearer's turns; one turn of it wears off each time.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        unit:heal(5)
        self:decrement()
    end
}
