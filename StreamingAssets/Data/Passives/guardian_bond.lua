-- An ally's hit is shared: the ally is healed for the damage, and the Guardian takes half of
-- it as true damage.
return {
    onApply = function(self)
        self:registerHook("onAllyHitTaken")
    end,
    onAllyHitTaken = function(guardian, ally, damage, isCrit, action, hitType, self)
        if damage <= 0 or guardian:getHP() <= 0 or ally:getHP() <= 0 then return end
        coroutine.yield(self:heal(damage, guardian, { ally }))
        coroutine.yield(self:hitAttempt(math.max(1, math.floor(damage / 2)), { hittype = "true", undodgeable = true }, guardian, { guardian }, true))
    end
}
