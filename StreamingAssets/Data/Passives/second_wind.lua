-- Once a battle, a hit that leaves its bearer under half HP gives it Protect and Shell (3).
return {
    onApply = function(self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        if self:GetPassiveBattleVar("used") or unit:getHP() < 1 or unit:getHPRatio() >= 0.5 then return end
        self:SetPassiveBattleVar("used", true)
        coroutine.yield(self:applyStatus("protect", unit, unit, 3))
        coroutine.yield(self:applyStatus("shell", unit, unit, 3))
    end
}
