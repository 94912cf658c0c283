-- A Spell cast at one foe also strikes one other living foe, at the caster's Magic Attack.
return {
    onApply = function(self)
        self:registerHook("onActionExecuted")
    end,
    onActionExecuted = function(action, self)
        if action:getType() ~= "spell" then return end
        local caster = action:getCaster()
        local targets = {}
        for t in action:getChosenTargets() do table.insert(targets, t) end
        if #targets ~= 1 or targets[1].isEnemy == caster.isEnemy then return end
        for foe in action:GetLivingEnemiesOf(caster) do
            if foe:getUnitID() ~= targets[1]:getUnitID() then
                coroutine.yield(action:hitAttempt(caster:getFinalStat("magicattack"), {}, caster, { foe }))
                return
            end
        end
    end
}
