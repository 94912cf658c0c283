-- Prize Fight: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Step into the ring", onChoose = function(ev) gates.outcome(ev, { fight = "soldier", gold = 30, result = "The crowd roars. The purse is paid in advance." }) end } }
        table.insert(options, { text = "Walk past" })
        return options
    end
}
