-- Every member starts each fight Sharpened.
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
    end,
    onBattleStart = function(unit, self)
        self:applyStatus("sharpened", unit, unit)
    end
}
