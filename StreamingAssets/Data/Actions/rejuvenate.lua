-- Regenerate on one ally for 4 turns, for 3 MP.
return {
    getCost = function(a) return 3 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("regenerate", t, a.caster, 4)
        end
    end
}
