-- Blessed on one ally for 3 turns, for 4 MP.
return {
    getCost = function(a) return 4 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("blessed", t, a.caster, 3)
        end
    end
}
