-- Two strikes at the caster's Attack, each at one of its targets picked at random.
local function estimate(a, t)
    local damage = a:getTooltipModifiedPower(a:getCaster():getFinalStat("mhandattack"))
    damage = damage - t:getFinalStat("armor")
    if t:isDefending() then damage = damage / 2 end
    if t:inBackRow() then damage = damage / 2 end
    return math.max(1, a:previewDamageHooks(t, math.max(1, math.floor(damage)), true))
end

return {
    getChargeTime = function(a) return 120 end,
    getDescription = function(a)
        local t = a:getFirstTarget()
        if t == nil then return "Two swings of the pendulum, each at a foe picked at random." end
        return "Two swings of the pendulum, each at a foe picked at random. Damage: 2 x " .. estimate(a, t) .. " at random"
    end,
    onExecute = function(a)
        for i = 1, 2 do
            local pool = {}
            for t in a:getChosenTargets() do pool[#pool + 1] = t end
            if #pool == 0 then return end
            local t = pool[rng:nextInt(1, #pool + 1)]
            coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, { t }))
        end
    end
}
