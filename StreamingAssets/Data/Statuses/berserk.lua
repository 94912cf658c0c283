-- Attack +50%. Each of its bearer's turns goes to an Attack on a random foe, started as a charge
-- so it lands (and is recorded) like any other action, and one turn of it wears off with each.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onShouldSkipInput")
    end,
    onShouldSkipInput = function(unit, self)
        local foe = self:GetRandomEnemyOf(unit)
        if foe then
            self:StartChargingAction(unit, "attack", { foe })
        end
        self:decrement()
        return true
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then
            return { percent = 0.5 }
        end
    end
}
