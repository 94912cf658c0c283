-- A plain strike at the caster's Attack; it waits the weapon's Charge Time (none for most).
return {
    getChargeTime = function(a)
        local weapon = a:getMainhand()
        return weapon and weapon.chargeTime or 0
    end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
