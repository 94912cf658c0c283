-- A won fight leaves every member with at least 2 MP (or all of it, below 2).
return {
    onApply = function(self)
        self:registerHook("onBattleEnd")
    end,
    onBattleEnd = function(unit, victory, self)
        if victory and not unit.isEnemy and unit:getCurrMP() < 2 then
            unit:setCurrMP(math.min(2, unit:getFinalStat("maxmp")))
        end
    end
}
