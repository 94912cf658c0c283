-- Takes every buff off one foe, for 3 MP.
return {
    getCost = function(a) return 3 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            for s in t:getBuffs() do t:removeStatus(s:getId()) end
        end
    end
}
