-- Takes half its charge time off the target's charge; a unit that isn't charging is untouched.
-- The cooldown starts at 0 and grows by a turn with each cast (cooldownPerCast).
return {
    getCost = function(a) return 3 end,
    getDescription = function(a)
        local text = "Pushes a charging unit's charge back by half its charge time; each cast adds 1 turn to its cooldown."
        if a:getCooldown() > 0 then
            text = text .. " Next cast's cooldown: " .. a:getCooldown() .. " turns."
        end
        return text
    end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            local charge = t:getPendingCharge()
            if charge then
                t:setCP(math.max(0, t:getCP() - charge:getChargeTime() / 2))
            end
        end
    end
}
