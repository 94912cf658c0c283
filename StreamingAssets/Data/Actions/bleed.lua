-- Bleed on the target, as many stacks as twice the caster's Heart.
return {
    onExecute = function(a)
        local stacks = 2 * math.floor(a.caster:getFinalStat("heart"))
        for t in a:getChosenTargets() do
            a:applyStatus("bleed", t, a.caster, stacks)
        end
    end
}
