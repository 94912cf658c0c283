-- A Champion trait: heals 5% of its max HP at the end of each of its bearer's turns, all fight.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        unit:heal(math.max(1, math.floor(unit:getMaxHP() * 0.05)))
    end
}
