-- Crit Chance +20. One turn of it wears off at the end of each of its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "critchance" then
            return { flat = 20 }
        end
    end
}
