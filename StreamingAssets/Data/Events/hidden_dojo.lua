-- Hidden Dojo: a plain row, a row for a Monk, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Train for a day", onChoose = function(ev) gates.outcome(ev, { hp = -0.1, result = "Sore, but better for it." }) end } }
        gates.jobRow(options, "monk", "meditates with the master", { onChoose = function(ev) gates.outcome(ev, { hp = 0.3, result = "A calm settles over the whole party." }) end })
        table.insert(options, { text = "Bow and leave" })
        return options
    end
}
