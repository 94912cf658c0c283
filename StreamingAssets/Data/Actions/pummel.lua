-- Breaks off the target's charge, then strikes it at the caster's Attack.
return {
    onExecute = function(a)
        coroutine.yield(a:interrupt(a.caster, a:getChosenTargets(), { "all" }))
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
