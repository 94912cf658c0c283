-- Scapegoat on one foe for 3 turns, for 3 MP.
return {
    getCost = function(a) return 3 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("scapegoat", t, a.caster, 3)
        end
    end
}
