-- Core stats doubled. One turn of it wears off at the end of each of its bearer's turns.
local Core = { arms = true, heart = true, feet = true, brains = true, bones = true, lungs = true }

return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    onCalculateStat = function(member, stat, self)
        if Core[stat] then
            return { multiplier = 2 }
        end
    end
}
