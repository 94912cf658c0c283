-- A strike at the caster's Attack after a wind-up.
local estimates = require("estimates")

return {
    getDescription = function(a)
        if a:getFirstTarget() then return "A wound-up blow at one foe. " .. estimates.physical(a, 1) end
        return "A wound-up blow at one foe."
    end,
    getChargeTime = function(a) return 150 end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
