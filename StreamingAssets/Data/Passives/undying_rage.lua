-- At half HP or less, each of the bearer's Attacks is followed by an Undying Strike at the same foe.
return {
    onApply = function(self)
        self:registerHook("onActionExecuted")
    end,
    onActionExecuted = function(action, self)
        local me = action.caster
        if action:getId() ~= "attack" or me == nil or not me.isAlive then return end
        if me:getHP() > me:getMaxHP() / 2 then return end
        coroutine.yield(self:executeImmediate(me, "undying_strike", action:getChosenTargets(), { is_proc = true }))
    end
}
