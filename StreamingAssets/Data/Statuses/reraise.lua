-- When its bearer falls, it comes back at 1 HP and the Reraise is used up.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onDeath")
    end,
    onDeath = function(unit, self)
        unit:setHasDied(false)
        unit:setCurrHP(1)
        unit:removeStatus("reraise")
    end
}
