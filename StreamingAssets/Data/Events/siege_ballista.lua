-- Siege Ballista: a plain row, a row for a Ranger, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Fire it", onChoose = function(ev) gates.outcome(ev, { fight = "goblin", result = "The bolt flies. Something angry comes out." }) end } }
        gates.jobRow(options, "ranger", "aims it true", { onChoose = function(ev) gates.outcome(ev, { gold = 50, result = "A clean shot. The lair's hoard is yours." }) end })
        table.insert(options, { text = "Leave it" })
        return options
    end
}
