-- A magic hit at the caster's Attack, carried by its fireball projectile.
local helper = require("helper")

return {
    onExecute = function(a)
        helper.waitForProjectile(a.caster, a:getChosenTargets(), "fireball")
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
