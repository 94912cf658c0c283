-- A strike at the caster's Attack that takes a while to wind up.
return {
    getChargeTime = function(a) return 300 end,
    getTargetTooltip = function(a)
        local t = a:getFirstTarget()
        local damage = a:getTooltipModifiedPower(a:getCaster():getFinalStat("mhandattack"))
        if t then
            damage = damage - t:getFinalStat("armor")
            if t:isDefending() then damage = damage / 2 end
            if t:inBackRow() then damage = damage / 2 end
            damage = a:previewDamageHooks(t, math.max(1, math.floor(damage)), true)
        end
        return "Damage: " .. math.max(1, math.floor(damage))
    end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
