-- A barrier of 5 on every ally.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do t:addBarrier(5, a.caster) end
    end
}
