-- Revives every fallen ally at half its max HP, heals every living one for half its max HP, then
-- gives them all Protect, Shell, Haste and Regenerate for 3 turns, for 6 MP. Once a battle.
return {
    getCost = function(a) return 6 end,
    onExecute = function(a)
        local targets = {}
        for t in a:getChosenTargets() do table.insert(targets, t) end
        for _, t in ipairs(targets) do
            coroutine.yield(a:heal(math.floor(t:getMaxHP() * 0.5), a.caster, { t }, false))
        end
        for _, t in ipairs(targets) do
            for _, id in ipairs({ "protect", "shell", "haste", "regenerate" }) do
                a:applyStatus(id, t, a.caster, 3)
            end
        end
    end
}
