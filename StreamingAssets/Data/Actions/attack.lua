-- A plain strike at the caster's Attack, after the weapon's Charge Time (none for most); a Dual
-- Wielder follows it with an Offhand Attack. A bow's arrow flies first.
local helper = require("helper")
local estimates = require("estimates")

return {
    getTargetTooltip = function(a) return estimates.physical(a, 1) end,
    getChargeTime = function(a)
        local weapon = a:getMainhand()
        return weapon and weapon.chargeTime or 0
    end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        local targets = a:getChosenTargets()
        local weapon = a:getMainhand()
        a.caster:playAnimationForDurationAsync("attack", 0.5)
        if weapon and weapon:getSubType() == "bow" then helper.waitForProjectile(a.caster, targets, "arrow") end
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, targets))
        if a.caster:hasPassive("dual_wield") and a.caster.isAlive then
            coroutine.yield(a:executeImmediate(a.caster, "ohandattack", targets, { is_proc = true }))
        end
    end
}
