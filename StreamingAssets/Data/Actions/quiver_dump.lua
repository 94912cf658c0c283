-- After a wind-up, one shot at the caster's Attack for each battle item carried, each at a living
-- foe picked at random.
local helper = require("helper")
local function estimate(a, t)
    local damage = a:getTooltipModifiedPower(a:getCaster():getFinalStat("mhandattack"))
    damage = damage - t:getFinalStat("armor")
    if t:isDefending() then damage = damage / 2 end
    if t:inBackRow() then damage = damage / 2 end
    return math.max(1, a:previewDamageHooks(t, math.max(1, math.floor(damage)), true))
end

return {
    getChargeTime = function(a) return 150 end,
    getDescription = function(a)
        local text = "Empties the quiver: one arrow for each battle item carried, each at a foe picked at random."
        local t = a:getFirstTarget()
        if t == nil then return text end
        return text .. " Damage: " .. GetBattleItemCount() .. " x " .. estimate(a, t) .. " at random"
    end,
    onExecute = function(a)
        for i = 1, GetBattleItemCount() do
            local pool = {}
            for t in a:GetLivingEnemiesOf(a.caster) do pool[#pool + 1] = t end
            if #pool == 0 then return end
            local t = pool[rng:nextInt(1, #pool + 1)]
            helper.waitForProjectile(a.caster, { t }, "arrow")
            coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, { t }))
        end
    end
}
