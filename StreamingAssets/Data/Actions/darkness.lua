-- A strike at twice the caster's Attack, paid for with 10% of max HP.
return {
    getCostType = function(a) return "HP" end,
    getCost = function(a) return math.floor(a:getCaster():getFinalStat("maxhp") * 0.1) end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(2 * a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
