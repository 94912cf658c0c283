-- A magic hit at the caster's Attack on every foe it is aimed at, after a long wind-up.
return {
    getChargeTime = function(a) return 200 end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
