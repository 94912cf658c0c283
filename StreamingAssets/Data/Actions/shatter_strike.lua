-- Breaks one buff on the target, then strikes it at twice the caster's Attack, or four times
-- when a buff was broken.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            local power = 2 * a.caster:getFinalStat("mhandattack")
            for buff in t:getBuffs() do
                coroutine.yield(t:removeStatusBlocking(buff:getId()))
                power = power * 2
                break
            end
            coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, { t }))
        end
    end
}
