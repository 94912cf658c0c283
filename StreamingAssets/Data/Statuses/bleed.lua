-- A stack for each remaining turn: a hit on its bearer deals 1 more damage per stack, then
-- one stack breaks.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        unit:takeDamage(self:getStacks())
        self:decrement()
    end
}
