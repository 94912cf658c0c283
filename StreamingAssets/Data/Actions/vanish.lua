-- Vanished on the caster for 2 turns.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("vanished", t, a.caster, 2)
        end
    end
}
