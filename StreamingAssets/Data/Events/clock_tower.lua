-- Clock Tower: a plain row, a row for a Chronomancer, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Climb it", onChoose = function(ev) gates.outcome(ev, { hp = -0.1, gold = 30, result = "Coins in the gears, and a long climb down." }) end } }
        gates.jobRow(options, "chronomancer", "sets the clock right", { onChoose = function(ev) gates.outcome(ev, { hp = 0.4, result = "Time mends. So do the party's wounds." }) end })
        table.insert(options, { text = "Stay below" })
        return options
    end
}
