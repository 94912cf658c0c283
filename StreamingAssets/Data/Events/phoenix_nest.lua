-- Phoenix Nest: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Sift the ash", onChoose = function(ev) gates.outcome(ev, { hp = 0.3, result = "The warmth of it heals." }) end } }
        table.insert(options, { text = "Leave the nest" })
        return options
    end
}
