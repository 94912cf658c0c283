-- A magic hit at the caster's Attack; a foe it hits is poisoned for 3 turns.
return {
    sounds = { cast = "battle/poison" },
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        local results = coroutine.yield(a:hitAttempt(power, {}, a.caster, a:getChosenTargets()))
        for _, r in ipairs(results) do
            if r.hit then
                a:applyStatus("poison", r.target, a.caster, 3)
            end
        end
    end
}
