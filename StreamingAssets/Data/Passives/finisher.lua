-- While the member's Attack is going off, its damage to a foe under 30% HP is doubled.
return {
    onApply = function(self)
        self:registerHook("onPreExecute")
        self:registerHook("onActionExecuted")
        self:registerHook("modifyDamageDealt")
    end,
    onPreExecute = function(action, self)
        self:SetPassiveBattleVar("attacking", action:getId() == "attack")
    end,
    onActionExecuted = function(action, self)
        self:SetPassiveBattleVar("attacking", false)
    end,
    modifyDamageDealt = function(unit, target, damage, isPhysical, self)
        if self:GetPassiveBattleVar("attacking") == true and target:getHPRatio() < 0.3 then
            return damage * 2
        end
        return damage
    end
}
