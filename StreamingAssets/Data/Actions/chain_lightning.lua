-- A magic hit at one and a half times the caster's Attack, for 5 MP.
return {
    getCost = function(a) return 5 end,
    getChargeTime = function(a) return 40 end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(1.5 * a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
