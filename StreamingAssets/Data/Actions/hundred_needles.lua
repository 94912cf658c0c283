-- Exactly 100 damage, split evenly among the targets; it costs nothing and doesn't charge.
return {
    onExecute = function(a)
        local targets = a:getChosenTargets()
        local n = 0
        for t in targets do n = n + 1 end
        if n > 0 then
            coroutine.yield(a:hitAttempt(math.floor(100 / n), { hittype = "true", undodgeable = true }, a.caster, targets))
        end
    end
}
