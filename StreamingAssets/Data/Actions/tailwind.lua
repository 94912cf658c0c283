-- Haste on one ally for 2 turns.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("haste", t, a.caster, 2)
        end
    end
}
