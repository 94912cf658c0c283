-- After a wind-up, a strike at the caster's Attack; a foe it hits is poisoned for 3 turns.
return {
    getChargeTime = function(a) return 60 end,
    onExecute = function(a)
        local results = coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
        for _, r in ipairs(results) do
            if r.hit then a:applyStatus("poison", r.target, a.caster, 3) end
        end
    end
}
