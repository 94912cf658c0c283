-- One throw of the dice for 100 gold: a win can ride once more or be taken; a Thief brings
-- loaded dice of their own.
local gates = require("gates")
local Stake = 100

return {
    getOptions = function(ev)
        local options = {
            { text = "Throw the dice (" .. Stake .. " gold)", condition = function(ev) return GetGold() >= Stake end,
              onChoose = function(ev)
                AddGold(-Stake)
                local pot = Stake * 2
                if not rng:chance(0.5) then
                    coroutine.yield(ev:ShowResultText("Snake eyes. The dealer sweeps up your gold."))
                    return
                end
                local pick = coroutine.yield(ev:ChooseOption("You win! The pot is " .. pot .. " gold.", { "Let it ride", "Take the winnings" }))
                if pick == 1 then
                    if rng:chance(0.5) then pot = pot * 2 else pot = 0 end
                end
                AddGold(pot)
                coroutine.yield(ev:ShowResultText(pot > 0 and ("You walk away with " .. pot .. " gold.") or "The dice turn. You walk away with nothing."))
            end }
        }
        gates.jobRow(options, "thief", "plays with their own dice", {
            condition = function(ev) return GetGold() >= Stake end,
            onChoose = function(ev)
                AddGold(Stake * 3)
                coroutine.yield(ev:ShowResultText("Sixes, every time. The dealer pays 400 on your 100 and stops grinning."))
            end })
        table.insert(options, { text = "Walk away" })
        return options
    end
}
