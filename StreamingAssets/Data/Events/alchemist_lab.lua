-- Alchemist Lab: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Take a flask", onChoose = function(ev) gates.outcome(ev, { items = { ["consumable:potion"] = 2 }, result = "Two flasks of something like a Potion." }) end } }
        table.insert(options, { text = "Touch nothing" })
        return options
    end
}
