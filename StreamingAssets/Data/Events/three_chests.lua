-- Three Chests: a plain row, a row for a Ranger, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Open the lead chest", onChoose = function(ev) gates.outcome(ev, { items = { ["consumable:potion"] = 1 }, result = "Inside: a Potion, wrapped in straw." }) end } }
        gates.jobRow(options, "ranger", "spots the trapped ones", { onChoose = function(ev) gates.outcome(ev, { gold = 60, items = { ["consumable:potion"] = 1 }, result = "The safe chest holds gold and a Potion." }) end })
        table.insert(options, { text = "Leave them shut" })
        return options
    end
}
