-- Protect and Shell on one ally for 10 turns, for 4 MP.
return {
    getCost = function(a) return 4 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("protect", t, a.caster, 10)
            a:applyStatus("shell", t, a.caster, 10)
        end
    end
}
