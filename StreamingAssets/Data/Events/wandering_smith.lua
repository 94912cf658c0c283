-- Wandering Smith: a plain row, a row for a Guardian, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Pay for a sharpening (20 gold)", condition = function(ev) return GetGold() >= 20 end, onChoose = function(ev) gates.outcome(ev, { gold = -20, hp = 0.1, result = "Everything gleams. The party stands a little taller." }) end } }
        gates.jobRow(options, "guardian", "helps at the anvil", { onChoose = function(ev) gates.outcome(ev, { hp = 0.2, result = "The smith works for free for a fellow shield-bearer." }) end })
        table.insert(options, { text = "No business today" })
        return options
    end
}
