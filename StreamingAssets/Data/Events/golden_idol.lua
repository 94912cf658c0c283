-- Golden Idol: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Grab it", onChoose = function(ev) gates.outcome(ev, { gold = 60, hp = -0.15, result = "Darts fly. The idol was worth it." }) end } }
        table.insert(options, { text = "Leave it" })
        return options
    end
}
