-- Protect on every ally for 3 turns, for 6 MP.
return {
    getCost = function(a) return 6 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("protect", t, a.caster, 3)
        end
    end
}
