-- Soul Surgeon: a plain row, a row for a Priest, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Pay for a session (40 gold)", condition = function(ev) return GetGold() >= 40 end, onChoose = function(ev) gates.outcome(ev, { gold = -40, hp = 0.3, result = "You feel lighter. Whole." }) end } }
        gates.jobRow(options, "priest", "assists the surgeon", { onChoose = function(ev) gates.outcome(ev, { hp = 0.3, result = "Free of charge, for a fellow healer." }) end })
        table.insert(options, { text = "Not today" })
        return options
    end
}
