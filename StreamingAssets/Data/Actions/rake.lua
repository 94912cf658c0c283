-- Two strikes at the caster's Attack after a long wind-up; a foe it hits is poisoned for 3 turns.
local function estimate(a, t)
    local damage = a:getTooltipModifiedPower(a:getCaster():getFinalStat("mhandattack"))
    damage = damage - t:getFinalStat("armor")
    if t:isDefending() then damage = damage / 2 end
    if t:inBackRow() then damage = damage / 2 end
    return math.max(1, a:previewDamageHooks(t, math.max(1, math.floor(damage)), true))
end

return {
    getChargeTime = function(a) return 300 end,
    getDescription = function(a)
        local t = a:getFirstTarget()
        if t == nil then return "Claws one foe twice after a long wind-up; a foe it hits is poisoned for 3 turns." end
        return "Claws one foe twice; a foe it hits is poisoned for 3 turns. Damage: 2 x " .. estimate(a, t)
    end,
    onExecute = function(a)
        local power = a.caster:getFinalStat("mhandattack")
        for i = 1, 2 do
            local results = coroutine.yield(a:hitAttempt(power, { physical = true }, a.caster, a:getChosenTargets()))
            for _, r in ipairs(results) do
                if r.hit then
                    a:applyStatus("poison", r.target, a.caster, 3)
                end
            end
        end
    end
}
