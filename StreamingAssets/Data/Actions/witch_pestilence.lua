-- Poison and Rot on every foe for 3 turns, for 6 MP.
return {
    getCost = function(a) return 6 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("poison", t, a.caster, 3)
            a:applyStatus("rot", t, a.caster, 3)
        end
    end
}
