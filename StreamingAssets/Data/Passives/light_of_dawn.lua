-- Regenerate on every ally at the battle's start.
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
    end,
    onBattleStart = function(unit, self)
        for ally in self:GetLivingAlliesOf(unit) do self:applyStatus("regenerate", ally, unit, 1) end
    end
}
