-- Another ally's readiness fills, so it takes a turn at once, for 6 MP.
return {
    getCost = function(a) return 6 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            if t:getRP() < 100 then t:setRP(100) end
        end
    end
}
