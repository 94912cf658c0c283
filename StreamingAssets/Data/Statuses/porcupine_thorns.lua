-- Each non-magic hit its bearer takes costs the attacker 25 HP. One turn of it wears off at
-- the end of each of its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onHitTaken")
        self:registerHook("onTurnEnd")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        if hitType ~= "magic" and attacker.isAlive then attacker:takeDamage(25) end
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end
}
