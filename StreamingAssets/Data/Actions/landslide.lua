-- After a wind-up, rocks rise around the party: a barrier of 5 on every ally.
return {
    getChargeTime = function(a) return 100 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do t:addBarrier(5, a.caster) end
    end
}
