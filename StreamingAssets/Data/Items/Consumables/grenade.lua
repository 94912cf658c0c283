-- A blast of 10 on every enemy it is thrown at.
return {
    battleEffect = function(a)
        coroutine.yield(a:hitAttempt(10, { isItem = true }, a.caster, a:getChosenTargets()))
    end
}
