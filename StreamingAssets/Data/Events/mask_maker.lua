-- Mask Maker: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Buy a mask (20 gold)", condition = function(ev) return GetGold() >= 20 end, onChoose = function(ev) gates.outcome(ev, { gold = -20, hp = 0.1, result = "The mask fits strangely well." }) end } }
        table.insert(options, { text = "No thanks" })
        return options
    end
}
