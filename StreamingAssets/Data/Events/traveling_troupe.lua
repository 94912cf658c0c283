-- Traveling Troupe: a plain row, a row for a Conjurer, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Watch the show (10 gold)", condition = function(ev) return GetGold() >= 10 end, onChoose = function(ev) gates.outcome(ev, { gold = -10, hp = 0.15, result = "Everyone laughs at the right parts." }) end } }
        gates.jobRow(options, "conjurer", "joins the finale", { onChoose = function(ev) gates.outcome(ev, { gold = 40, result = "The crowd throws coins at the stage." }) end })
        table.insert(options, { text = "Keep moving" })
        return options
    end
}
