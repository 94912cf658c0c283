-- Breaks off the target's charge, then strikes it at the caster's Attack. A Spell broken off is
-- the caster's to cast for the rest of the battle (a Delegator's allies get it too).
return {
    onExecute = function(a)
        local t = a:getFirstTarget()
        local stolen = nil
        local charge = t and t:getPendingCharge()
        if charge ~= nil and charge:getType() == "spell" then stolen = charge:getId() end
        coroutine.yield(a:interrupt(a.caster, a:getChosenTargets(), { "all" }))
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
        if stolen == nil then return end
        a.caster:addTemporaryAction(stolen)
        if a.caster:hasPassive("delegator") then
            for ally in a:GetLivingAlliesOf(a.caster) do ally:addTemporaryAction(stolen) end
        end
    end
}
