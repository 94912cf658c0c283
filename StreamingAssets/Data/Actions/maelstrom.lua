-- A magic hit on every foe for the caster's Brains times the buffs and debuffs on the whole
-- field, for 8 MP.
local function effects(units)
    local n = 0
    for u in units do
        for _ in u:getBuffs() do n = n + 1 end
        for _ in u:getDebuffs() do n = n + 1 end
    end
    return n
end

return {
    getCost = function(a) return 8 end,
    getChargeTime = function(a) return 100 end,
    onExecute = function(a)
        local n = effects(a:GetLivingBattlePlayers()) + effects(a:GetLivingEnemies())
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("brains") * n, {}, a.caster, a:getChosenTargets()))
    end
}
