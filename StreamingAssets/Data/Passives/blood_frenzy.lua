-- A killing blow gives the killer Fury (3).
return {
    onApply = function(self)
        self:registerHook("onKill")
    end,
    onKill = function(unit, target, overflow, self)
        coroutine.yield(self:applyStatus("fury", unit, unit, 3))
    end
}
