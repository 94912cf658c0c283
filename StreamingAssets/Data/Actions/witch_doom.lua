-- Doom on one foe, counting 5 turns, for 6 MP.
return {
    getCost = function(a) return 6 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("doom", t, a.caster, 5)
        end
    end
}
