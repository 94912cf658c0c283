-- An instant strike at twice the caster's Attack, for 3 MP; three times that at a foe whose
-- charge is aimed at one of the caster's allies.
local function power(a, t)
    local caster = a:getCaster()
    local p = 2 * caster:getFinalStat("mhandattack")
    local charge = t and t:getPendingCharge()
    if charge then
        for aim in charge:getTargets() do
            if aim.isEnemy ~= t.isEnemy and aim:getUnitID() ~= caster:getUnitID() then
                return 3 * p
            end
        end
    end
    return p
end

return {
    getCost = function(a) return 3 end,
    getTargetTooltip = function(a)
        local t = a:getFirstTarget()
        local damage = a:getTooltipModifiedPower(power(a, t))
        if t then
            damage = damage - t:getFinalStat("armor")
            if t:isDefending() then damage = damage / 2 end
            if t:inBackRow() then damage = damage / 2 end
            damage = a:previewDamageHooks(t, math.max(1, math.floor(damage)), true)
        end
        return "Damage: " .. math.max(1, math.floor(damage))
    end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            coroutine.yield(a:hitAttempt(power(a, t), { physical = true }, a.caster, { t }))
        end
    end
}
