-- Bonfire Spirits: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Dance with them", onChoose = function(ev) gates.outcome(ev, { hp = 0.2, result = "Everyone dances until they're warm through." }) end } }
        table.insert(options, { text = "Stay back" })
        return options
    end
}
