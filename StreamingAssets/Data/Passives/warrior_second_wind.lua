-- Once a battle, a hit that leaves the member under half HP is answered with a 10 HP heal.
return {
    onApply = function(self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        if self:GetPassiveBattleVar("used") or unit:getHP() < 1 or unit:getHPRatio() >= 0.5 then return end
        self:SetPassiveBattleVar("used", true)
        coroutine.yield(self:heal(10, unit, { unit }))
    end
}
