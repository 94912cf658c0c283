-- Strange Seed: a plain row, a row for a Conjurer, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Plant it", onChoose = function(ev) gates.outcome(ev, { hp = 0.2, result = "A tree grows in a minute and drops fruit." }) end } }
        gates.jobRow(options, "conjurer", "calls the spirit in the seed", { onChoose = function(ev) gates.outcome(ev, { hp = 0.4, result = "The spirit blesses everyone before it goes." }) end })
        table.insert(options, { text = "Leave it be" })
        return options
    end
}
