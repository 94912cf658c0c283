-- A strike at twice the caster's Attack, for 3 MP.
return {
    getCost = function(a) return 3 end,
    onExecute = function(a)
        local power = 2 * a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
