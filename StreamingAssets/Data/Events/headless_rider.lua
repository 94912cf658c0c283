-- Duel the rider (an elite pair), pay a weapon as a toll for a rare relic, or, with a Guardian,
-- hold the road and take the relic for free.
local gates = require("gates")

local function rareRelic()
    local pool = {}
    for _, id in ipairs(GetItemPool("rare")) do
        if string.sub(id, 1, 6) == "relic:" then table.insert(pool, id) end
    end
    if #pool == 0 then return nil end
    return pool[rng:nextInt(1, #pool + 1)]
end

local function weapons()
    local list = {}
    for _, slot in ipairs(GetInventoryItems()) do
        if string.sub(slot.id, 1, 7) == "weapon:" then table.insert(list, slot.id) end
    end
    return list
end

local function relicResult(ev, text)
    local relic = rareRelic()
    if relic then AddItem(relic, 1) end
    coroutine.yield(ev:ShowResultText(text .. (relic and (" It leaves " .. GetItemDisplayName(relic) .. ".") or "")))
end

return {
    getOptions = function(ev)
        local options = {
            { text = "Duel the rider", description = "Two elites, fought as one elite fight.", onChoose = function(ev)
                ev:QueueFight("rider_pair")
                coroutine.yield(ev:ShowResultText("The rider draws. Something else rides out of the dark behind it."))
            end },
            { text = "Pay the toll (a weapon)", condition = function(ev) return #weapons() > 0 end, onChoose = function(ev)
                local list = weapons()
                local pick = coroutine.yield(ev:ChooseItem("Which weapon?", list))
                RemoveItem(list[pick], 1)
                relicResult(ev, "The rider takes the weapon and opens a saddlebag.")
            end }
        }
        gates.jobRow(options, "guardian", "holds the road", { onChoose = function(ev)
            relicResult(ev, "The rider's charge breaks on the shield. It bows, and pays for passage instead.")
        end })
        table.insert(options, { text = "Back away" })
        return options
    end
}
