-- A dive at the front row (row 0) after a wind-up: a strike at the caster's Attack on each
-- unit in it.
return {
    getChargeTime = function(a) return 100 end,
    strikesRow = function(a) return 0 end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
