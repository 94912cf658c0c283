-- Whenever a foe changes rows, the member swings one free Attack at it.
return {
    onApply = function(self)
        self:registerHook("onOtherRowChange")
    end,
    onOtherRowChange = function(unit, mover, fromRow, toRow, self)
        if fromRow == toRow or mover.isEnemy == unit.isEnemy or not mover.isAlive or not unit.isAlive then return end
        coroutine.yield(self:executeImmediate(unit, "attack", { mover }))
    end
}
