-- The Dual Wielder's second swing, at the caster's Attack.
local helper = require("helper")

return {
    onExecute = function(a)
        local weapon = a.caster:getOffhand()
        a.caster:playAnimationForDurationAsync("offhand_attack", 0.5)
        if weapon and weapon:getSubType() == "bow" then helper.waitForProjectile(a.caster, a:getChosenTargets(), "arrow") end
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
