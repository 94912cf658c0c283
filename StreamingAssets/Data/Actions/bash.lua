-- Breaks off the target's spell, then strikes it at the caster's Attack.
return {
    onExecute = function(a)
        coroutine.yield(a:interrupt(a.caster, a:getChosenTargets(), { "spell" }))
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
