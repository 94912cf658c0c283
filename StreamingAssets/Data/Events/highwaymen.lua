-- Highwaymen: a plain row, a row for a Blackguard, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Fight them", onChoose = function(ev) gates.outcome(ev, { fight = "soldier", result = "Steel comes out on both sides." }) end } }
        gates.jobRow(options, "blackguard", "stares them down", { onChoose = function(ev) gates.outcome(ev, { gold = 30, result = "They drop their own purses and run." }) end })
        table.insert(options, { text = "Run for it" })
        return options
    end
}
