-- A strike at twice the caster's Attack.
return {
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(2 * a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
