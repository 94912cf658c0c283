-- Core stats doubled, and max HP raised as doubled Heart would raise it. One turn of it wears off at the end of each of its bearer's turns.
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
        elseif stat == "maxhp" then
            return { flat = 20 * member:getBaseStat("heart") }
        end
    end
}
