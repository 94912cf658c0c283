-- A magic hit at the caster's Attack, carried by its arcane_bolt projectile.
local helper = require("helper")

return {
    onExecute = function(a)
        helper.waitForProjectile(a.caster, a:getChosenTargets(), "arcane_bolt")
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
