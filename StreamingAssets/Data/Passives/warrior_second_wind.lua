-- Once a battle, a hit that leaves the member under half HP is answered with a heal of a quarter
-- of its max HP and 100 readiness.
return {
    onApply = function(self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        if self:GetPassiveBattleVar("used") or unit:getHP() < 1 or unit:getHPRatio() >= 0.5 then return end
        self:SetPassiveBattleVar("used", true)
        coroutine.yield(self:heal(math.floor(unit:getMaxHP() * 0.25), unit, { unit }))
        unit:setRP(unit:getRP() + 100)
    end
}
