-- Give one member to the altar; everyone left gains 3 stat points and spends them at once.
return {
    getOptions = function(ev)
        return {
            { text = "Make the pact", description = "One member is given to the altar. Everyone else gains 3 stat points.",
              condition = function(ev) return #GetParty() > 1 end,
              onChoose = function(ev)
                local victim = coroutine.yield(ev:ChooseUnit("Who is given to the altar?", GetParty()))
                if not victim then return end
                local name = victim:getName()
                ev:SacrificeUnit(victim)
                local survivors = GetParty()
                for _, member in ipairs(survivors) do member:addUnspentStatPoints(3) end
                coroutine.yield(ev:ShowResultText(name .. " is gone. The others rise stronger: 3 stat points each."))
                for _, member in ipairs(survivors) do coroutine.yield(ev:OpenStatAllocation(member)) end
            end },
            { text = "Leave the altar alone" }
        }
    end
}
