-- The Bookie: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Bet 20 gold", onChoose = function(ev) gates.outcome(ev, { gold = 20, result = "Your side wins. The bookie pays, sulking." }) end } }
        table.insert(options, { text = "No bet" })
        return options
    end
}
