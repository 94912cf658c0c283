-- Every foe's charge aimed at the caster turns on the ally and the reverse; both gain a barrier
-- of 15% of the caster's max HP (floored, as the caster's barriers go).
local function barrier(a)
    local caster = a:getCaster()
    local amount = math.floor(caster:getFinalStat("maxhp") * 0.15)
    local ok, given = pcall(function() return caster:getBarrierGiven(amount) end)
    return ok and given or amount
end

return {
    getDescription = function(a)
        return "Trades places in the foes' aim with an ally, and both gain a barrier. Absorbs up to: " .. math.floor(barrier(a))
    end,
    onExecute = function(a)
        local t = a:getFirstTarget()
        if not t then return end
        local me = a.caster
        for foe in a:GetLivingEnemiesOf(me) do
            local charge = foe:getPendingCharge()
            if charge then
                local aim, changed = {}, false
                for u in charge:getTargets() do
                    if u:equals(me) then table.insert(aim, t); changed = true
                    elseif u:equals(t) then table.insert(aim, me); changed = true
                    else table.insert(aim, u) end
                end
                if changed then charge:setTargets(aim) end
            end
        end
        local amount = math.floor(me:getFinalStat("maxhp") * 0.15)
        me:addBarrier(amount, me)
        t:addBarrier(amount, me)
    end
}
