-- No MP at all; instead the first 3 Spells cast in each battle cost nothing. An immediate echo
-- of a Spell uses no slot.
return {
    onApply = function(self)
        self:registerHook("onActionExecuted")
        self:registerHook("modifyCost")
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "maxmp" then
            return { multiplier = 0 }
        end
    end,
    onActionExecuted = function(action, self)
        if action:getType() == "spell" and not action:isImmediate() then
            self:SetPassiveBattleVar("slots_used", (self:GetPassiveBattleVar("slots_used") or 0) + 1)
        end
    end,
    modifyCost = function(unit, action, cost, self)
        if action:getType() == "spell" and (self:GetPassiveBattleVar("slots_used") or 0) < 3 then
            return 0
        end
        return cost
    end
}
