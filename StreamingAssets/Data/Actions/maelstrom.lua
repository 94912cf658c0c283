-- A magic hit at the caster's Attack on every foe, for 8 MP.
return {
    getCost = function(a) return 8 end,
    getChargeTime = function(a) return 100 end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
