-- Take what's on top; a Thief finds the false bottom with the good stuff.
local gates = require("gates")

return {
    getOptions = function(ev)
        local options = {
            { text = "Take what's on top", onChoose = function(ev)
                gates.outcome(ev, { items = { ["consumable:potion"] = 1 }, result = "A Potion, a little crushed." })
            end }
        }
        gates.jobRow(options, "thief", "finds the false bottom", { onChoose = function(ev)
            gates.outcome(ev, { items = { ["consumable:ether"] = 2, ["consumable:revive_seed"] = 2, ["weapon:iron_hammer"] = 1 },
                result = "Under the boards: 2 Ethers, 2 Revive Seeds and an Iron Hammer." })
        end })
        table.insert(options, { text = "Leave the cart" })
        return options
    end
}
