-- Physical damage dealt to a foe in the back row is 25% higher.
return {
    onApply = function(self)
        self:registerHook("modifyDamageDealt")
    end,
    modifyDamageDealt = function(unit, target, damage, isPhysical, self)
        if isPhysical and target:inBackRow() then return damage * 1.25 end
        return damage
    end
}
