-- A sweeping kick at every foe in the front row, for one and a half times the caster's Attack.
local estimates = require("estimates")

return {
    getTargetTooltip = function(a) return estimates.physical(a, 1.5) end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(1.5 * a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
