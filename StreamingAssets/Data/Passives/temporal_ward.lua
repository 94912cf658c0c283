-- Each battle opens with Resist (2).
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
    end,
    onBattleStart = function(unit, self)
        self:applyStatus("resist", unit, unit, 2)
    end
}
