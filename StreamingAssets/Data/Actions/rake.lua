-- A strike at the caster's Attack after a long wind-up; a foe it hits is poisoned for 3 turns.
return {
    getChargeTime = function(a) return 300 end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        local results = coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
        for _, r in ipairs(results) do
            if r.hit then
                a:applyStatus("poison", r.target, a.caster, 3)
            end
        end
    end
}
