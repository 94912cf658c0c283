-- Tattoo Parlor: a plain row, a row for a Witch, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Get a tattoo (30 gold)", condition = function(ev) return GetGold() >= 30 end, onChoose = function(ev) gates.outcome(ev, { gold = -30, hp = 0.15, result = "The ink settles. It itches pleasantly." }) end } }
        gates.jobRow(options, "witch", "brews her own ink", { onChoose = function(ev) gates.outcome(ev, { hp = 0.3, result = "Witch's ink: everyone feels tougher." }) end })
        table.insert(options, { text = "No ink" })
        return options
    end
}
