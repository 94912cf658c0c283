-- Troll Bridge: a plain row, a row for a Chronomancer, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Pay the toll (30 gold)", condition = function(ev) return GetGold() >= 30 end, onChoose = function(ev) gates.outcome(ev, { gold = -30, result = "The troll bites the coins and waves you over." }) end } }
        gates.jobRow(options, "chronomancer", "slows the troll to a crawl", { onChoose = function(ev) gates.outcome(ev, { gold = 20, result = "You cross, and lift his purse on the way." }) end })
        table.insert(options, { text = "Turn back" })
        return options
    end
}
