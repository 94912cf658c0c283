-- A plain strike at the caster's Attack; a Dual Wielder follows it with an Offhand Attack.
local estimates = require("estimates")

return {
    getTargetTooltip = function(a) return estimates.physical(a, 1) end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        local targets = a:getChosenTargets()
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, targets))
        if a.caster:hasPassive("dual_wield") and a.caster.isAlive then
            coroutine.yield(a:executeImmediate(a.caster, "ohandattack", targets, { is_proc = true }))
        end
    end
}
