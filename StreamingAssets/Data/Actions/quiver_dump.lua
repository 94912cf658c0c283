-- Three shots at the caster's Attack, after a wind-up.
return {
    getChargeTime = function(a) return 150 end,
    onExecute = function(a)
        for i = 1, 3 do
            coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
        end
    end
}
