-- A barrier of 10 on one ally, for 3 MP.
return {
    getCost = function(a) return 3 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do t:addBarrier(10, a.caster) end
    end
}
