-- The Ferryman: a plain row, a row for a Dragoon, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Pay the fare (25 gold)", condition = function(ev) return GetGold() >= 25 end, onChoose = function(ev) gates.outcome(ev, { gold = -25, result = "The far bank is quiet and safe." }) end } }
        gates.jobRow(options, "dragoon", "leaps the river", { onChoose = function(ev) gates.outcome(ev, { result = "One jump with a rope, and everyone is over for free." }) end })
        table.insert(options, { text = "Swim for it" })
        return options
    end
}
