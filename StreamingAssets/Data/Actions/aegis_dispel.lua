-- Takes every buff off the foe it is aimed at, after a wind-up.
return {
    getChargeTime = function(a) return 40 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            for s in t:getBuffs() do t:removeStatus(s:getId()) end
        end
    end
}
