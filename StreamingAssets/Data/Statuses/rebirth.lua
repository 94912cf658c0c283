-- When its bearer falls, it comes back at 1 HP behind the Ember Shell, a 360 barrier, and the
-- Rebirth is used up.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onDeath")
    end,
    onDeath = function(unit, self)
        unit:setHasDied(false)
        unit:setCurrHP(1)
        unit:addBarrier(360)
        unit:removeStatus("rebirth")
    end
}
