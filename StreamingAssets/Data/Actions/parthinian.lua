-- An arrow at the caster's Attack, loosed from the front row only.
local helper = require("helper")

return {
    canCast = function(a)
        return a.caster == nil or not a.caster:inBackRow()
    end,
    onExecute = function(a)
        helper.waitForProjectile(a.caster, a:getChosenTargets(), "arrow")
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
