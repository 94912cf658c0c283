-- Double damage against a foe under 30% HP.
local function execute(target, damage)
    if target:getHPRatio() < 0.3 then return damage * 2 end
    return damage
end

return {
    onApply = function(self)
        self:registerHook("modifyDamageDealt")
    end,
    modifyDamageDealt = function(unit, target, damage, isPhysical, self)
        return execute(target, damage)
    end,
    previewDamageDealt = function(unit, target, damage, isPhysical, self)
        return execute(target, damage)
    end
}
