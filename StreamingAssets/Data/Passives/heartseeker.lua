-- Damage x1.5 against a foe held by crowd control (stun, sleep and the like).
local function seek(target, damage)
    if target:isCrowdControlled() then return damage * 1.5 end
    return damage
end

return {
    onApply = function(self)
        self:registerHook("modifyDamageDealt")
    end,
    modifyDamageDealt = function(unit, target, damage, isPhysical, self)
        return seek(target, damage)
    end,
    previewDamageDealt = function(unit, target, damage, isPhysical, self)
        return seek(target, damage)
    end
}
