-- A strike at the caster's Attack that takes a long while to wind up.
return {
    getChargeTime = function(a) return 400 end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
