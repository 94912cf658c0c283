-- The Leyline: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Drink it in", onChoose = function(ev) gates.outcome(ev, { hp = 0.2, result = "Power hums in everyone's bones." }) end } }
        table.insert(options, { text = "Step over it" })
        return options
    end
}
