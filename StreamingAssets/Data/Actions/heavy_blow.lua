-- A strike at the caster's Attack after a wind-up.
return {
    getChargeTime = function(a) return 150 end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
    end
}
