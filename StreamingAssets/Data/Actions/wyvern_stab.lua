-- A strike at twice the caster's Attack; every living ally then gains a barrier of a quarter of
-- the damage dealt (as the caster's barriers go).
local function share(a)
    local ok, given = pcall(function() return a:getCaster():getBarrierGiven(25) end)
    return ok and given or 25
end

return {
    getChargeTime = function(a) return 40 end,
    getDescription = function(a)
        return "A lance thrust at one foe for 2x Attack; every ally gains a barrier of up to "
            .. math.floor(share(a)) .. "% of the damage dealt."
    end,
    onExecute = function(a)
        local results = coroutine.yield(a:hitAttempt(2 * a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
        local dealt = 0
        if type(results) == "table" then
            for _, r in ipairs(results) do dealt = dealt + (r.damage or 0) end
        end
        if dealt <= 0 then return end
        for ally in a:GetAllAlliesOf(a.caster) do
            if ally.isAlive then ally:addBarrier(dealt * 0.25, a.caster) end
        end
    end
}
