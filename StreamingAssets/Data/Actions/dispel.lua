-- Takes every buff off one foe, for 3 MP.
return {
    getCost = function(a) return 3 end,
    onExecute = function(a)
        for _, t in ipairs(a:getChosenTargets()) do
            for _, s in ipairs(t:getBuffs()) do t:removeStatus(s:getId()) end
        end
    end
}
