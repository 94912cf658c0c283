-- One member duels the Ronin alone for his sword; refusing costs everyone a fifth of their max HP.
return {
    getOptions = function(ev)
        return {
            { text = "Accept the duel", description = "Pick one member to fight the Ronin alone. Nobody dies in a duel: the loser yields at 1 HP. The winner takes his sword.",
              onChoose = function(ev)
                local duelist = coroutine.yield(ev:ChooseUnit("Who faces the Ronin?", GetParty()))
                if not duelist then return end
                ev:QueueDuel("ronin_duel", duelist)
                coroutine.yield(ev:ShowResultText(duelist:getName() .. " steps onto the bridge. The Ronin bows."))
            end },
            { text = "Refuse", description = "The Ronin cuts everyone once as you pass: each loses 20% of max HP.",
              onChoose = function(ev)
                for _, member in ipairs(GetParty()) do
                    local cut = math.floor(member:getFinalStat("maxhp") * 0.2)
                    member:setCurrHP(math.max(1, math.floor(member:getCurrHP() - cut)))
                end
                coroutine.yield(ev:ShowResultText("Steel flashes as you pass. Everyone bleeds a little."))
            end }
        }
    end
}
