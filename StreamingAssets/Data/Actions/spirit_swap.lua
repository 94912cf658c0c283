-- Trades columns with the ally, for 2 MP.
return {
    getCost = function(a) return 2 end,
    onExecute = function(a)
        local t = a:getFirstTarget()
        if t then coroutine.yield(a.caster:swapColumnWith(t)) end
    end
}
