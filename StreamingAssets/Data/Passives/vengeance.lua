-- Attack +1 for each hit taken in the battle.
return {
    onApply = function(self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        unit:addBattleStatModifier({ stat = "mhandattack", type = "flat", value = 1 })
    end
}
