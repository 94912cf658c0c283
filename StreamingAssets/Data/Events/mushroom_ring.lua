-- Mushroom Ring: a plain row, a row for a Priest, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Eat one", onChoose = function(ev) gates.outcome(ev, { hp = 0.2, result = "It tastes of moonlight. Everyone feels a little better." }) end } }
        gates.jobRow(options, "priest", "blesses the ring", { onChoose = function(ev) gates.outcome(ev, { hp = 0.5, result = "The ring glows and the party's wounds knit." }) end })
        table.insert(options, { text = "Step around it" })
        return options
    end
}
