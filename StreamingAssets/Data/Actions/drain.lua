-- A magic hit at the caster's Attack, for 4 MP; the caster heals for the damage it deals.
local helper = require("helper")

return {
    sounds = { cast = "battle/dark" },
    getCost = function(a) return 4 end,
    onExecute = function(a)
        helper.waitForProjectile(a.caster, a:getChosenTargets(), "drain_orb")
        local results = coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
        local drained = 0
        for _, r in ipairs(results) do
            if r.hit then drained = drained + r.damage end
        end
        if drained > 0 then a:heal(drained, a.caster, { a.caster }) end
    end
}
