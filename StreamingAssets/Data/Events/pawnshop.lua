-- Pawn your future (a level for everyone, paid with the Pawned Future), or spare gear for three
-- times its price; a Witch reads the fine print and takes the levels for nothing.
local gates = require("gates")
local Future = "keyitem:pawned_future"
local Slots = { "weapon:", "offhand:", "chest:", "relic:" }

local function levelEveryone(ev, text)
    local party = GetParty()
    for _, member in ipairs(party) do member:levelUp() end
    coroutine.yield(ev:ShowResultText(text))
    for _, member in ipairs(party) do coroutine.yield(ev:OpenStatAllocation(member)) end
end

local function spareGear()
    local list = {}
    for _, slot in ipairs(GetInventoryItems()) do
        for _, prefix in ipairs(Slots) do
            if string.sub(slot.id, 1, #prefix) == prefix then table.insert(list, slot.id) end
        end
    end
    return list
end

return {
    getOptions = function(ev)
        local options = {}
        if not HasKeyItem("pawned_future") then
            table.insert(options, { text = "Pawn your future", item = Future,
                description = "Everyone gains a level now. Battles pay half the EXP and JP from then on.",
                onChoose = function(ev)
                    AddItem(Future, 1)
                    levelEveryone(ev, "The pawnbroker writes your name in a long book. Everyone feels older, and stronger.")
                end })
        end
        table.insert(options, { text = "Pawn spare gear", condition = function(ev) return #spareGear() > 0 end,
            onChoose = function(ev)
                local gear = spareGear()
                local pick = coroutine.yield(ev:ChooseItem("Which piece?", gear))
                local price = GetItemSellPrice(gear[pick]) * 3
                RemoveItem(gear[pick], 1)
                AddGold(price)
                coroutine.yield(ev:ShowResultText("Sold for " .. price .. " gold."))
            end })
        gates.jobRow(options, "witch", "reads the fine print", { onChoose = function(ev)
            levelEveryone(ev, "The contract has a loophole the size of a door. Everyone gains a level, and owes nothing.")
        end })
        table.insert(options, { text = "Leave the shop" })
        return options
    end
}
