-- Hungry Statue: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Feed it 30 gold", condition = function(ev) return GetGold() >= 30 end, onChoose = function(ev) gates.outcome(ev, { gold = -30, hp = 0.3, result = "The statue smiles. Warmth floods the party." }) end } }
        table.insert(options, { text = "Keep your gold" })
        return options
    end
}
