-- A magic hit at twice the caster's Attack, for 4 MP.
local helper = require("helper")

return {
    sounds = { cast = "battle/ice" },
    getCost = function(a) return 4 end,
    getChargeTime = function(a) return 60 end,
    getTargetTooltip = function(a)
        local t = a:getFirstTarget()
        local damage = a:getTooltipModifiedPower(2 * a:getCaster():getFinalStat("mhandattack"), "magic")
        if t then
            damage = damage * t:getFinalStat("incomingmagicdamagepercent") - t:getFinalStat("resistance")
            damage = a:previewDamageHooks(t, math.max(1, math.floor(damage)), false)
        end
        return "Damage: " .. math.max(1, math.floor(damage))
    end,
    onExecute = function(a)
        helper.waitForProjectile(a.caster, a:getChosenTargets(), "ice_shard")
        coroutine.yield(a:hitAttempt(2 * a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
