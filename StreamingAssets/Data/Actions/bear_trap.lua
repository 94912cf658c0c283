-- Snared on one foe for 2 turns.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("snared", t, a.caster, 2)
        end
    end
}
