-- A foe that lands a physical hit takes 2 damage.
return {
    onApply = function(self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        if hitType == "physical" and attacker and not attacker:equals(unit) then attacker:takeDamage(2) end
    end
}
