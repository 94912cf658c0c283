-- An Attack looses a second arrow at its target, at the caster's Attack. The arrow is a hit, not
-- another Attack, so it never splits again.
return {
    onApply = function(self)
        self:registerHook("onActionExecuted")
    end,
    onActionExecuted = function(action, self)
        if action:getId() ~= "attack" then return end
        local caster = action:getCaster()
        coroutine.yield(action:hitAttempt(caster:getFinalStat("mhandattack"), { physical = true }, caster, action:getChosenTargets()))
    end
}
