-- Two kicks at one foe, each at the caster's Attack.
local estimates = require("estimates")

return {
    getTargetTooltip = function(a) return estimates.physical(a, 1, 2) end,
    onExecute = function(a)
        for i = 1, 2 do
            coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
        end
    end
}
