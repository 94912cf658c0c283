-- Three magic bolts at the caster's Attack, each at one of its targets picked at random.
local function estimate(a, t)
    local damage = a:getTooltipModifiedPower(a:getCaster():getFinalStat("mhandattack"), "magic")
    damage = damage * t:getFinalStat("incomingmagicdamagepercent") - t:getFinalStat("resistance")
    return math.max(1, a:previewDamageHooks(t, math.max(1, math.floor(damage)), false))
end

return {
    getChargeTime = function(a) return 100 end,
    getDescription = function(a)
        local t = a:getFirstTarget()
        if t == nil then return "Three bolts of magic, each at a foe picked at random." end
        return "Three bolts of magic, each at a foe picked at random. Damage: 3 x " .. estimate(a, t) .. " at random"
    end,
    onExecute = function(a)
        for i = 1, 3 do
            local pool = {}
            for t in a:getChosenTargets() do pool[#pool + 1] = t end
            if #pool == 0 then return end
            local t = pool[rng:nextInt(1, #pool + 1)]
            coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), {}, a.caster, { t }))
        end
    end
}
