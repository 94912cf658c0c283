-- After a wind-up, rocks rise around the party: a barrier worth each ally's max HP.
return {
    getChargeTime = function(a) return 100 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do t:addBarrier(t:getFinalStat("maxhp"), a.caster) end
    end
}
