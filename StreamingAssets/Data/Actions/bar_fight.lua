-- Bar Fight on one foe for 2 turns.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("bar_fight", t, a.caster, 2)
        end
    end
}
