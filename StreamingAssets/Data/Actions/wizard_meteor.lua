-- A magic hit at three times the caster's Attack on every foe, for 12 MP.
return {
    getCost = function(a) return 12 end,
    getChargeTime = function(a) return 200 end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(3 * a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
