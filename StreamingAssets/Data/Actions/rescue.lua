-- Trades columns with the ally.
return {
    onExecute = function(a)
        local t = a:getFirstTarget()
        if t then coroutine.yield(a.caster:swapColumnWith(t)) end
    end
}
