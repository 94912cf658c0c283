-- The Collector: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Sell a Potion (40 gold)", condition = function(ev) return gates.has("consumable:potion") end, onChoose = function(ev) gates.outcome(ev, { gold = 40, items = { ["consumable:potion"] = -1 }, result = "He wraps it in silk." }) end } }
        table.insert(options, { text = "Not selling" })
        return options
    end
}
