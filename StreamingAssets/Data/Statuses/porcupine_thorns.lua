-- The quills take up to 25 of each physical hit on its bearer and stick them in the attacker.
-- One turn of it wears off at the end of each of its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("calculateDamageTaken")
        self:registerHook("onTurnEnd")
    end,
    calculateDamageTaken = function(attacker, unit, damage, isPhysical, self)
        if not isPhysical then return damage end
        local stuck = math.min(25, damage)
        attacker:takeDamage(stuck)
        return damage - stuck
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end
}
