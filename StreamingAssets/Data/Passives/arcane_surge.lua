-- Spells cost half again as much; magic damage dealt +50%.
return {
    onApply = function(self)
        self:registerHook("modifyCost")
    end,
    modifyCost = function(unit, action, cost, self)
        if action:getType() == "spell" then return cost * 1.5 end
        return cost
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "outgoingmagicdamagepercent" then
            return { flat = 0.5 }
        end
    end
}
