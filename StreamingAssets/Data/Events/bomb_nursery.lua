-- Take a couple of eggs; a Wizard freezes the whole nest for a haul of bombs.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = {
            { text = "Ease out two eggs", onChoose = function(ev)
                gates.outcome(ev, { hp = -0.1, items = { ["consumable:grenade"] = 2 }, result = "One pops early. Two Grenades, and singed eyebrows." })
            end }
        }
        gates.jobRow(options, "wizard", "freezes the nest solid", { onChoose = function(ev)
            gates.outcome(ev, { items = { ["consumable:grenade"] = 5, ["consumable:molotov"] = 3 }, result = "Frozen solid: 5 Grenades and 3 Molotovs." })
        end })
        table.insert(options, { text = "Leave the nest" })
        return options
    end
}
