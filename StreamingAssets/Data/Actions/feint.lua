-- A strike at the caster's Attack that waits only half the weapon's Charge Time.
return {
    getChargeTime = function(a)
        local weapon = a:getMainhand()
        return weapon and weapon.chargeTime / 2 or 0
    end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
