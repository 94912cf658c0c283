-- While its owner's Attack executes, hits on a foe under 30% HP deal double damage.
local function low(target)
    return target:getHPPercent() < 0.3
end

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
        if self:GetPassiveBattleVar("attacking") == true and low(target) then return damage * 2 end
        return damage
    end,
    previewDamageDealt = function(unit, target, damage, isPhysical, self, preview)
        if preview ~= nil and preview:getId() == "attack" and low(target) then return damage * 2 end
        return damage
    end
}
