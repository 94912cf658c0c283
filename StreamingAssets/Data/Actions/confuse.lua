-- Confused on one unit for 1 turn, for 4 MP.
return {
    getCost = function(a) return 4 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("confused", t, a.caster, 1)
        end
    end
}
