-- Each dodge leaves its bearer Sharpened (3) for the next attack.
return {
    onApply = function(self)
        self:registerHook("onDodge")
    end,
    onDodge = function(dodger, attacker, self)
        coroutine.yield(self:applyStatus("sharpened", dodger, dodger, 3))
    end
}
