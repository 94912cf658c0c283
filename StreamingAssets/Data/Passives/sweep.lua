-- An Attack also cuts each living foe beside its target (same row, one column over), each at the
-- caster's Attack.
return {
    onApply = function(self)
        self:registerHook("onActionExecuted")
    end,
    onActionExecuted = function(action, self)
        if action:getId() ~= "attack" then return end
        local caster = action:getCaster()
        local cuts = {}
        for target in action:getChosenTargets() do
            for foe in action:GetLivingEnemiesOf(caster) do
                if foe:getUnitID() ~= target:getUnitID() and foe:getRow() == target:getRow()
                    and math.abs(foe:getColumn() - target:getColumn()) == 1 then
                    table.insert(cuts, foe)
                end
            end
        end
        if #cuts > 0 then
            coroutine.yield(action:hitAttempt(caster:getFinalStat("mhandattack"), { physical = true }, caster, cuts))
        end
    end
}
