-- Bar Fight on one foe for 3 turns, the caster's own brawl.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("bar_fight", t, a.caster, 3)
        end
    end
}
