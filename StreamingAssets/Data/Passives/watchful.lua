-- A hit that takes an ally from half HP or more to under half gives the member 50 readiness.
return {
    onApply = function(self)
        self:registerHook("onAllyHitTaken")
    end,
    onAllyHitTaken = function(unit, ally, damage, isCrit, action, hitType, self)
        local half = ally:getMaxHP() * 0.5
        if ally:getHP() < 1 or ally:getHP() >= half or ally:getHP() + damage < half then return end
        unit:setRP(unit:getRP() + 50)
        self:logNote(unit:getName() .. " gains 50 readiness")
    end
}
