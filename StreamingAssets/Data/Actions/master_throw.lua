-- A throw at the caster's Attack, after a wind-up.
return {
    getChargeTime = function(a) return 100 end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
