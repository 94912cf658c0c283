-- An offering of gold for a blessing; a Blackguard bleeds on the stone: +2 to a stat for 1 Heart.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = {
            { text = "Leave an offering (30 gold)", condition = function(ev) return GetGold() >= 30 end, onChoose = function(ev)
                gates.outcome(ev, { gold = -30, hp = 0.2, result = "The crows take the gold. A warmth stays behind." })
            end }
        }
        gates.jobRow(options, "blackguard", "bleeds on the stone", { onChoose = function(ev)
            local member = gates.withJob("blackguard")
            local stats, labels = {}, {}
            for _, id in ipairs(GetAllCoreStatIds()) do
                if id ~= "heart" then
                    table.insert(stats, id)
                    table.insert(labels, GetStatDisplayName(id) .. " +2")
                end
            end
            local pick = coroutine.yield(ev:ChooseOption("The altar asks what it should feed.", labels))
            member:addBaseStat(stats[pick], 2)
            member:addBaseStat("heart", -1)
            coroutine.yield(ev:ShowResultText(member:getName() .. " gains 2 " .. GetStatDisplayName(stats[pick]) .. " and loses 1 Heart."))
        end })
        table.insert(options, { text = "Walk past" })
        return options
    end
}
