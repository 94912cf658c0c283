-- The next Spell its bearer casts goes off a second time at the same targets; that uses it up.
-- A Spell with a cooldown or once a battle is cast once and leaves it up.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onActionExecuted")
    end,
    onActionExecuted = function(action, self)
        if action:getType() ~= "spell" or action:getCooldown() > 0 or action:getOncePerBattle() then return end
        local caster = action:getCaster()
        local targets = {}
        for t in action:getTargets() do table.insert(targets, t) end
        -- Allies a Spellblade stored the Spell in get the echo stored too.
        local stored = action:GetActionBattleVar("stored_in")
        if type(stored) == "table" then
            for _, t in ipairs(stored) do table.insert(targets, t) end
        end
        coroutine.yield(caster:removeStatusBlocking("doublecast"))
        coroutine.yield(self:executeImmediate(caster, action:getId(), targets))
    end
}
