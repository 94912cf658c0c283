-- Core stats doubled, and max HP raised as doubled Heart would raise it. One turn of it wears off at the end of each of its bearer's turns; as the last one does, HP drops to the max it leaves.
local Core = { arms = true, heart = true, feet = true, brains = true, bones = true, lungs = true }

return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        if self:getRemainingTurns() <= 1 then
            local max = unit:getMaxHP() - 20 * unit:getBaseStat("heart")
            if unit:getHP() > max then unit:setCurrHP(max) end
        end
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
