-- Its bearer starts each battle Quickened: the first charged Spell goes off at once.
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
    end,
    onBattleStart = function(unit, self)
        coroutine.yield(self:applyStatus("quickened", unit, unit, 99))
    end
}
