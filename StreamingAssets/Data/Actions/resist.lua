-- Shell on every ally for 2 turns, for 4 MP.
return {
    getCost = function(a) return 4 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("shell", t, a.caster, 2)
        end
    end
}
