-- Oath Stone: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Swear an oath", onChoose = function(ev) gates.outcome(ev, { hp = -0.1, gold = 30, result = "The stone drinks, and coins spill from a crack." }) end } }
        table.insert(options, { text = "Swear nothing" })
        return options
    end
}
