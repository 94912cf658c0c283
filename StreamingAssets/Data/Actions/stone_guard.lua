-- Stone Guard on one ally for 2 turns.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("stone_guard", t, a.caster, 2)
        end
    end
}
