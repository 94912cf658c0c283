-- Reflects spells: a reflectable Spell aimed at its bearer, whoever casts it, lands on the
-- bearer's other side instead (on the caster when the caster stands there). One turn of it wears
-- off at the end of each of its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
        self:registerHook("modifyTargets")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    modifyTargets = function(caster, targets, action, self)
        local holder = self:getTarget()
        if holder == nil or action:getType() ~= "spell" or not action:isReflectable() then return nil end
        local bounce = caster
        if caster.isEnemy == holder.isEnemy then
            bounce = nil
            for u in action:GetLivingEnemiesOf(holder) do
                bounce = bounce or u
            end
        end
        if bounce == nil then return nil end
        local out = {}
        for _, t in ipairs(targets) do
            table.insert(out, t:equals(holder) and bounce or t)
        end
        return out
    end
}
