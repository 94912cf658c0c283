-- The next Spell its bearer casts goes off a second time at the same targets; that uses it up.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onActionExecuted")
    end,
    onActionExecuted = function(action, self)
        if action:getType() ~= "spell" then return end
        local caster = action:getCaster()
        local targets = {}
        for t in action:getTargets() do table.insert(targets, t) end
        caster:removeStatus("doublecast")
        coroutine.yield(self:executeImmediate(caster, action:getId(), targets))
    end
}
