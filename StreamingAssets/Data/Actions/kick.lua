-- A kick at one and a half times the caster's Attack.
return {
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(1.5 * a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
