-- Each battle opens with Haste (4).
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
    end,
    onBattleStart = function(unit, self)
        self:applyStatus("haste", unit, unit, 4)
    end
}
