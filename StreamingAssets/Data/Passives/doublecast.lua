-- Each battle starts with the Doublecast buff.
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
    end,
    onBattleStart = function(unit, self)
        self:applyStatus("doublecast", unit, unit)
    end
}
