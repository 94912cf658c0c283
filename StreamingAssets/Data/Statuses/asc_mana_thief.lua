-- A Champion trait: at the end of each of its bearer's turns, a random foe loses 2 MP.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        local foe = self:GetRandomEnemyOf(unit)
        if foe then
            foe:setCurrMP(math.max(0, foe:getCurrMP() - 2))
        end
    end
}
