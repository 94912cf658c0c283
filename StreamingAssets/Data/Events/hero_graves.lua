-- Hero Graves: a plain row, a row for a Conjurer, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Pay respects", onChoose = function(ev) gates.outcome(ev, { hp = 0.1, result = "A moment of quiet. It helps." }) end } }
        gates.jobRow(options, "conjurer", "calls the heroes' shades", { onChoose = function(ev) gates.outcome(ev, { gold = 50, result = "The shades point to a buried cache." }) end })
        table.insert(options, { text = "Keep walking" })
        return options
    end
}
