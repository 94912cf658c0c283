-- Its bearer can't pay for a Spell. One turn of it wears off at the end of each of its
-- bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
        self:registerHook("canPayCost")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    canPayCost = function(unit, action, kind, cost, self, result)
        if action:getType() == "spell" then return false end
        return result
    end
}
