-- After each Attack that lands, a magic hit at half the caster's Attack. The member's Spells
-- aimed at a foe may be aimed at an ally instead: a Spell that reaches an ally is stored in its
-- weapon rather than cast on it.
return {
    onApply = function(self)
        self:registerHook("onHit")
        self:registerHook("modifyTargeting")
        self:registerHook("onPreExecute")
    end,
    modifyTargeting = function(caster, action, owner)
        if not owner:equals(caster) or action:getType() ~= "spell" or action:getBaseTargeting() ~= "Enemy" then return nil end
        if owner:hasPassive("big_picture") then return "OptionalAny" end
        return "Any"
    end,
    onPreExecute = function(action, self)
        if action:getType() ~= "spell" then return end
        local caster = action:getCaster()
        local kept, stored = {}, {}
        for t in action:getTargets() do
            if t.isEnemy == caster.isEnemy then
                t:addInfusion(action:getId(), caster)
                table.insert(stored, t)
            else
                table.insert(kept, t)
            end
        end
        if #stored == 0 then return end
        if #kept == 0 then
            action:SetActionBattleVar("skip_execute", true)
        else
            action:SetActionBattleVar("stored_in", stored)
            action:setTargets(kept)
        end
    end,
    onHit = function(unit, target, damage, isCrit, action, hitType, self)
        if action and action:getId() == "attack" and target:getHP() > 0 then
            coroutine.yield(self:hitAttempt(unit:getFinalStat("mhandattack") * 0.5, {}, unit, { target }, true))
        end
    end
}
