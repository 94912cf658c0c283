-- A magic hit at the caster's Attack after a wind-up.
return {
    getChargeTime = function(a) return 200 end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, {}, a.caster, a:getChosenTargets()))
    end
}
