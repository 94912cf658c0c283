-- Physical damage dealt to a foe with no living ally in its row is 50% higher.
return {
    onApply = function(self)
        self:registerHook("modifyDamageDealt")
    end,
    modifyDamageDealt = function(unit, target, damage, isPhysical, self)
        if not isPhysical then return damage end
        for other in self:GetAllAlliesOf(target) do
            if other.isAlive and not other:equals(target) and other:getRow() == target:getRow() then return damage end
        end
        return damage * 1.5
    end
}
