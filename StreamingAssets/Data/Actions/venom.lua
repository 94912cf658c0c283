-- Poison on one foe for 3 turns.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("poison", t, a.caster, 3)
        end
    end
}
