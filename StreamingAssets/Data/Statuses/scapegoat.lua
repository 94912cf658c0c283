-- Damage one of the bearer's allies takes from a hit lands on the bearer as well (a share taken
-- straight off its HP, which passes on to no one). One turn of it wears off at the end of each of
-- its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
        self:registerHook("onAllyHitTaken")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    onAllyHitTaken = function(unit, ally, damage, isCrit, action, hitType, self)
        if damage > 0 and unit.isAlive and not ally:equals(unit) then
            unit:takeDamage(math.floor(damage))
        end
    end
}
