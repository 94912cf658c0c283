-- Locked Vault: a plain row and a way out.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = { { text = "Sneak in", onChoose = function(ev) gates.outcome(ev, { gold = 40, hp = -0.05, result = "Gold, and a few bruises getting out." }) end } }
        table.insert(options, { text = "Back away" })
        return options
    end
}
