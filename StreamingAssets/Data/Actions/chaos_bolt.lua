-- A magic hit at twice the caster's Attack, for 4 MP.
local helper = require("helper")

return {
    sounds = { cast = "battle/dark" },
    getCost = function(a) return 4 end,
    onExecute = function(a)
        helper.waitForProjectile(a.caster, a:getChosenTargets(), "chaos_bolt")
        coroutine.yield(a:hitAttempt(2 * a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
