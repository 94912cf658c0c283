-- Wade in for the strongbox, or let a Sky Knight spear it from the bank.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = {
            { text = "Wade in", onChoose = function(ev)
                gates.outcome(ev, { gold = 60, hp = -0.15, result = "Leeches, everywhere. And 60 gold." })
            end }
        }
        gates.jobRow(options, "dragoon", "spears it from the bank", { onChoose = function(ev)
            gates.outcome(ev, { gold = 60, result = "One throw, one hook, one strongbox: 60 gold, and nobody wades." })
        end })
        table.insert(options, { text = "Leave it to the leeches" })
        return options
    end
}
