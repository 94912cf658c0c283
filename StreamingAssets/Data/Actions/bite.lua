-- A strike at the caster's Attack after a short wind-up.
local estimates = require("estimates")

return {
    getDescription = function(a)
        if a:getFirstTarget() then return "A quick snap at one foe. " .. estimates.physical(a, 1) end
        return "A quick snap at one foe."
    end,
    getChargeTime = function(a) return 100 end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
