-- A strike at four times the caster's Attack.
return {
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(4 * a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
