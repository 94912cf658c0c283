-- Wounded Knight: a plain row, a row for a Priest, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Give a Potion", condition = function(ev) return gates.has("consumable:potion") end, onChoose = function(ev) gates.outcome(ev, { items = { ["consumable:potion"] = -1 }, gold = 40, result = "The knight presses gold into your hand." }) end } }
        gates.jobRow(options, "priest", "heals the knight", { onChoose = function(ev) gates.outcome(ev, { gold = 60, result = "The knight pays the healer handsomely." }) end })
        table.insert(options, { text = "Walk on" })
        return options
    end
}
