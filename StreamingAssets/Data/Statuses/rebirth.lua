-- A hit that would kill its bearer leaves it at 1 HP with a 360 barrier (the Ember Shell)
-- instead, and uses Rebirth up.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("calculateDamageTaken")
    end,
    calculateDamageTaken = function(attacker, unit, damage, isPhysical, self)
        if damage < unit:getHP() + unit:getBarrier() then return damage end
        unit:setBarrier(0)
        unit:takeDamage(math.ceil(unit:getHP()) - 1)
        unit:addBarrier(360)
        unit:removeStatus("rebirth")
        return 0
    end
}
