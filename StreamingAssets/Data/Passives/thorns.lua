-- A foe whose attack lands a physical hit takes 2 damage (hits that statuses and sigils make on
-- their own, with no action behind them, don't count).
return {
    onApply = function(self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        if action and hitType == "physical" and attacker and not attacker:equals(unit) then attacker:takeDamage(2) end
    end
}
