-- A magic hit at twice the caster's Attack, for 4 MP.
return {
    sounds = { cast = "battle/ice" },
    getCost = function(a) return 4 end,
    getChargeTime = function(a) return 60 end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(2 * a.caster:getFinalStat("mhandattack"), {}, a.caster, a:getChosenTargets()))
    end
}
