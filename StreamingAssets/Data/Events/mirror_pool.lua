-- One member's shown strength in one stat is added to another's; a Mimic's reflection climbs out
-- and joins, trading places with someone when the party is full.
local gates = require("gates")
local FullParty = 4

local function reversedName(name)
    local r = string.lower(name):reverse()
    return string.upper(string.sub(r, 1, 1)) .. string.sub(r, 2)
end

return {
    getOptions = function(ev)
        local options = {
            { text = "Share a strength", description = "One member's stat, as it stands, is added to another's.",
              condition = function(ev) return #GetParty() > 1 end,
              onChoose = function(ev)
                local giver = coroutine.yield(ev:ChooseUnit("Who looks into the pool?", GetParty()))
                if not giver then return end
                local stats, labels = GetAllCoreStatIds(), {}
                for i, id in ipairs(stats) do
                    labels[i] = GetStatDisplayName(id) .. " " .. math.floor(giver:getFinalStat(id) + 0.5)
                end
                local pick = coroutine.yield(ev:ChooseOption("Which strength?", labels))
                local stat = stats[pick]
                local amount = math.floor(giver:getFinalStat(stat) + 0.5)
                local receiver = coroutine.yield(ev:ChooseUnit("Who drinks?", gates.others(giver)))
                if not receiver then return end
                receiver:addBaseStat(stat, amount)
                coroutine.yield(ev:ShowResultText(receiver:getName() .. " gains " .. amount .. " " .. GetStatDisplayName(stat) .. "."))
            end }
        }
        local mimic = gates.withPersonality("copycat")
        if mimic then
            table.insert(options, { text = "[Mimic] " .. mimic:getName() .. " stares back", onChoose = function(ev)
                if #GetParty() >= FullParty then
                    local out = coroutine.yield(ev:ChooseUnit("The reflection wants a place. Who gives up theirs?", gates.others(mimic)))
                    if not out then return end
                    out:unequipMainhand() out:unequipOffhand() out:unequipChest() out:unequipRelicA() out:unequipRelicB()
                    ev:SacrificeUnit(out)
                end
                local twin = ev:CloneIntoParty(mimic, reversedName(mimic:getName()))
                if twin then
                    twin:unequipMainhand() twin:unequipOffhand() twin:unequipChest() twin:unequipRelicA() twin:unequipRelicB()
                end
                coroutine.yield(ev:ShowResultText("The reflection climbs out of the pool and introduces itself."))
            end })
        end
        table.insert(options, { text = "Leave the pool" })
        return options
    end
}
