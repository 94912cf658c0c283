-- Arms +5 and Brains -5. Each turn a member ends winds it down: 1 Brains up, then 1 Arms down,
-- for the rest of the fight.
return {
    onApply = function(self)
        self:registerHook("onTurnEnd")
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "arms" then return { flat = 5 } end
        if stat == "brains" then return { flat = -5 } end
    end,
    onTurnEnd = function(unit, self)
        if unit.isEnemy then return end
        coroutine.yield(unit:addBattleStatModifierBlocking({ stat = "brains", value = 1, source = "wind_up_key_shift", showText = true }))
        coroutine.yield(unit:addBattleStatModifierBlocking({ stat = "arms", value = -1, source = "wind_up_key_shift", showText = true }))
    end
}
