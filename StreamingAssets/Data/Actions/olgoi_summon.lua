-- Calls a Feeder Mouse into each of the first two empty spots: beside the caster, then behind it.
-- Each shows MINION once it has landed, and the second comes once the first's word is gone.
local spots = { {0, 1}, {1, 0}, {0, 2}, {1, 1}, {1, 2} }

return {
    getChargeTime = function(a) return 60 end,
    onExecute = function(a)
        local called = 0
        for _, spot in ipairs(spots) do
            if called < 2 and a:isEnemySlotEmpty(spot[1], spot[2]) then
                local mouse = a:summonMinion("worm", spot[1], spot[2])
                coroutine.yield(a:waitForSummonsToLand())
                if mouse then a:applyStatus("minion", mouse, a.caster) end
                called = called + 1
            end
        end
    end
}
