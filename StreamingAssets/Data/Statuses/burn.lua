-- A moment after each of its bearer's turns ends, the fire deals 3 damage (a hit the bearer
-- flinches at), and one turn of it wears off.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        Wait.seconds(0.1)
        coroutine.yield(self:hitAttempt(3, { ignoredefense = true, undodgeable = true }, unit, { unit }, true))
        self:decrement()
    end
}
