-- Burn on one foe for 3 turns, at once, for 3 MP.
return {
    getCost = function(a) return 3 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("burn", t, a.caster, 3)
        end
    end
}
