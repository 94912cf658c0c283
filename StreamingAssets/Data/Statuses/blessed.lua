-- The next Skill its bearer uses in its turn goes off a second time at the same targets; that
-- uses it up. A Skill with a cooldown or once a battle goes off once and leaves it up, and so
-- does a copy fired outside the turn order.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onActionExecuted")
    end,
    onActionExecuted = function(action, self)
        if action:getType() ~= "skill" or action:isImmediate() or action:getCooldown() > 0 or action:getOncePerBattle() then return end
        local caster = action:getCaster()
        local targets = {}
        for t in action:getTargets() do table.insert(targets, t) end
        caster:removeStatus("blessed")
        coroutine.yield(self:executeImmediate(caster, action:getId(), targets))
    end
}
