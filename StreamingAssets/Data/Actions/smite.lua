-- Holy magic at twice the caster's Attack, for 4 MP.
return {
    getCost = function(a) return 4 end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(2 * a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
