-- Attack +3; one turn of it wears off at the end of each of its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then
            return { flat = 3 }
        end
    end
}
