-- Bleed on one foe for 3 turns.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("bleed", t, a.caster, 3)
        end
    end
}
