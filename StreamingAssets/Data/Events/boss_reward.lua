-- One option per prize the boss left; taking one clears the rest.
return {
    getOptions = function(ev)
        local options = {}
        for _, id in ipairs(GetPendingBossRewards()) do
            table.insert(options, { text = GetItemDisplayName(id), onChoose = function(ev) ClaimBossReward(id) end })
        end
        return options
    end
}
