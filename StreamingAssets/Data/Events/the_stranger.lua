-- The Stranger: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Offer a Potion", condition = function(ev) return gates.has("consumable:potion") end, onChoose = function(ev) gates.outcome(ev, { items = { ["consumable:potion"] = -1 }, gold = 30, result = "The stranger leaves a purse behind." }) end } }
        table.insert(options, { text = "Let them go" })
        return options
    end
}
