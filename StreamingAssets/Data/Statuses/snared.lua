-- The bearer's row holds a snare: an ally of the bearer moving into that row is Stunned for a
-- turn and the snare is spent. One turn of it wears off at the end of each of its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
        self:registerHook("onOtherRowChange")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    onOtherRowChange = function(unit, mover, fromRow, toRow, self)
        if mover.isEnemy ~= unit.isEnemy or fromRow == toRow or toRow ~= unit:getRow() then return end
        self:applyStatus("stun", mover, unit, 1)
        unit:removeStatus("snared")
    end
}
