-- Dreaming Pool: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Look in", onChoose = function(ev) gates.outcome(ev, { hp = 0.15, result = "Pleasant dreams. Everyone's a little rested." }) end } }
        table.insert(options, { text = "Look away" })
        return options
    end
}
