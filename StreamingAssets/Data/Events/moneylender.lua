-- Moneylender: a plain row, a row for a Thief, and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Take the loan", onChoose = function(ev) gates.outcome(ev, { gold = 50, result = "Fifty gold, and a contract you didn't read." }) end } }
        gates.jobRow(options, "thief", "lifts his purse", { onChoose = function(ev) gates.outcome(ev, { gold = 40, result = "Forty gold, and no contract at all." }) end })
        table.insert(options, { text = "Nothing today" })
        return options
    end
}
