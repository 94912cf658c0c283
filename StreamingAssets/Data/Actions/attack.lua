-- A plain strike at the caster's Attack.
return {
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
