-- The caster takes each foe's buffs and hands it the caster's debuffs, turns and all, for 6 MP.
local function list(items)
    local out = {}
    for x in items do table.insert(out, { id = x:getId(), turns = x:getRemainingTurns() }) end
    return out
end

local function move(a, from, to, statuses)
    for _, s in ipairs(statuses) do
        coroutine.yield(from:removeStatusBlocking(s.id))
        coroutine.yield(a:applyStatus(s.id, to, a.caster, s.turns > 0 and s.turns or nil, false, true))
    end
end

return {
    getCost = function(a) return 6 end,
    onExecute = function(a)
        for foe in a:getChosenTargets() do
            local buffs, debuffs = list(foe:getBuffs()), list(a.caster:getDebuffs())
            move(a, foe, a.caster, buffs)
            move(a, a.caster, foe, debuffs)
        end
    end
}
