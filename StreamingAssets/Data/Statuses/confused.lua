-- Confused: what its bearer aims turns on the other side from the one it picked (an Attack at a
-- foe goes to one of its own, a Cure at its own side goes to the foes); a copy fired outside the
-- turn order keeps its aim. A party member gets no command menu and charges an Attack at an
-- ally. A physical hit from the other side snaps it out, and a charge it turned goes back to its
-- first aim. One turn of it wears off at the end of each of its bearer's turns.
local function other(unit, target, self)
    local pool = (target.isEnemy ~= unit.isEnemy) and self:GetLivingAlliesOf(unit) or self:GetLivingEnemiesOf(unit)
    for u in pool do
        if not u:equals(unit) then return u end
    end
    return target
end

local function turn(unit, targets, self)
    local out = {}
    for _, t in ipairs(targets) do table.insert(out, other(unit, t, self)) end
    return out
end

return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
        self:registerHook("modifyTargets")
        self:registerHook("onHitTaken")
        self:registerHook("onShouldSkipInput")
        local charge = unit:getPendingCharge()
        if charge then
            local aim = {}
            for t in charge:getTargets() do table.insert(aim, t) end
            self:SetPassiveBattleVar("aim", aim)
            charge:setTargets(turn(unit, aim, self))
        end
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    modifyTargets = function(caster, targets, action, self)
        local holder = self:getTarget()
        if holder == nil or not holder:equals(caster) or action:isImmediate() then return nil end
        return turn(caster, targets, self)
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        if hitType ~= "physical" or attacker == nil or attacker.isEnemy == unit.isEnemy then return end
        local aim = self:GetPassiveBattleVar("aim")
        local charge = unit:getPendingCharge()
        if charge and aim then charge:setTargets(aim) end
        unit:removeStatus("confused")
    end,
    onShouldSkipInput = function(unit, self)
        if unit.isEnemy then return false end
        local foe = self:GetRandomEnemyOf(unit)
        if foe == nil then return false end
        self:SetPendingAction(unit, "attack", { other(unit, foe, self) })
        return true
    end
}
