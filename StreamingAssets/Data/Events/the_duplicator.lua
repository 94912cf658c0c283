-- The Duplicator: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Put a Potion in", onChoose = function(ev) gates.outcome(ev, { items = { ["consumable:potion"] = 1 }, result = "Two Potions come out. One is warm." }) end } }
        table.insert(options, { text = "Touch nothing" })
        return options
    end
}
