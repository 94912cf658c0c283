-- Focused on one ally.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("focused", t, a.caster, 1)
        end
    end
}
