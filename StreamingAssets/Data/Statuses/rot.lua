-- Any heal its bearer receives is taken as damage instead. One turn of it wears off at the end
-- of each of its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
        self:registerHook("modifyHealReceived")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    modifyHealReceived = function(unit, healer, amount, self)
        if amount > 0 then unit:takeDamage(math.floor(amount)) end
        return 0
    end
}
