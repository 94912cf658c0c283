-- Counts the member's casts of each Spell in the battle; each one takes a fifth of the full
-- charge time off that Spell's later casts, down to a fifth.
return {
    onApply = function(self)
        self:registerHook("onActionExecuted")
        self:registerHook("modifyChargeTime")
    end,
    onActionExecuted = function(action, self)
        if action:getType() == "spell" then
            local key = "rote_" .. action:getId()
            local casts = self:GetPassiveBattleVar(key) or 0
            self:SetPassiveBattleVar(key, casts + 1)
        end
    end,
    modifyChargeTime = function(unit, action, chargeTime, self)
        if action:getType() ~= "spell" then return chargeTime end
        local casts = self:GetPassiveBattleVar("rote_" .. action:getId()) or 0
        return chargeTime * math.max(0.2, 1 - 0.2 * casts)
    end
}
