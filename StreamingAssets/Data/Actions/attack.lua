-- A plain strike at the caster's Attack.
local estimates = require("estimates")

return {
    getTargetTooltip = function(a) return estimates.physical(a, 1) end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
