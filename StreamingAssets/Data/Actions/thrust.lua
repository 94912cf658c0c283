-- A stab at one and a half times the caster's Attack, reaching over the front row: from the back
-- row only.
return {
    canCast = function(a)
        return a.caster == nil or a.caster:inBackRow()
    end,
    onExecute = function(a)
        coroutine.yield(a:hitAttempt(1.5 * a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
