-- A quick magic hit at the caster's Attack, for 2 MP.
return {
    sounds = { cast = "battle/mind_blast" },
    getCost = function(a) return 2 end,
    getChargeTime = function(a) return 10 end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
