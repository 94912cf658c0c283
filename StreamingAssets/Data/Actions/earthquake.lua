-- Every foe, whatever its row, takes 20 times the caster's Bones, scaled by the damage the caster
-- deals and the foe takes, less the foe's armor: at least 1.
return {
    getChargeTime = function(a) return 50 end,
    onExecute = function(a)
        local power = 20 * a.caster:getFinalStat("bones") * a.caster:getFinalStat("outgoingphysicaldamagepercent")
        for t in a:getChosenTargets() do
            local damage = math.floor(math.max(1, power * t:getFinalStat("incomingphysicaldamagepercent") - t:getFinalStat("armor")))
            coroutine.yield(a:hitAttempt(damage, { hittype = "true", undodgeable = true }, a.caster, { t }))
        end
    end
}
