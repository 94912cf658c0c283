-- Readiness starts a quarter full.
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
    end,
    onBattleStart = function(unit, self)
        unit:setRP(unit:getRP() + 25)
    end
}
