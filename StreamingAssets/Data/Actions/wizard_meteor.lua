-- A magic hit at three times the caster's Attack on every foe, for 24 MP, after a long wind-up.
return {
    getCost = function(a) return 24 end,
    getChargeTime = function(a) return 400 end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(3 * a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
