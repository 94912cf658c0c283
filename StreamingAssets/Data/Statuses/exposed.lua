-- The next strike against its bearer is sure to crit; that hit uses it up.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("beforeHit")
        self:registerHook("onHitTaken")
    end,
    beforeHit = function(caster, target, ignoreArmor, critBonus, self)
        return { critBonus = 1000 }
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        unit:removeStatus("exposed")
    end
}
