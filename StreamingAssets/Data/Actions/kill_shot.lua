-- An arrow at twice the caster's Attack.
local helper = require("helper")

return {
    getChargeTime = function(a) return 60 end,
    onExecute = function(a)
        helper.waitForProjectile(a.caster, a:getChosenTargets(), "arrow")
        coroutine.yield(a:hitAttempt(2 * a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
