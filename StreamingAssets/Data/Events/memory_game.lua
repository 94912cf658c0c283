-- Memory Game: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Play (10 gold)", onChoose = function(ev) gates.outcome(ev, { gold = 10, result = "You win, and the child pays up." }) end } }
        table.insert(options, { text = "Walk on" })
        return options
    end
}
