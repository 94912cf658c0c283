-- 30% of each physical hit taken is dealt back to the attacker.
return {
    onApply = function(self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        if hitType == "physical" and attacker and not attacker:equals(unit) then
            attacker:takeDamage(math.floor(damage * 0.3))
        end
    end
}
