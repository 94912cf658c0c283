-- Physical and magic damage taken -20%; a timed Resist loses a turn at the end of each of its
-- bearer's turns (a Champion's has no turns and stays).
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "incomingphysicaldamagepercent" or stat == "incomingmagicdamagepercent" then
            return { flat = -0.2 }
        end
    end
}
