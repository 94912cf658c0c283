-- Ghost Inn: a plain row, a row for a Priest, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Sleep here", onChoose = function(ev) gates.outcome(ev, { hp = 0.25, result = "Strange dreams, but everyone wakes rested." }) end } }
        gates.jobRow(options, "priest", "lays the ghosts to rest", { onChoose = function(ev) gates.outcome(ev, { hp = 0.5, gold = 30, result = "The ghosts leave a thank-you: a little gold." }) end })
        table.insert(options, { text = "Don't stay" })
        return options
    end
}
