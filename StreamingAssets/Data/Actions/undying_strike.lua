-- Undying Rage's extra swing at the caster's Attack; a Dual Wielder follows it with an Offhand Attack.
return {
    onExecute = function(a)
        local targets = a:getChosenTargets()
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, targets))
        if a.caster:hasPassive("dual_wield") and a.caster.isAlive then
            coroutine.yield(a:executeImmediate(a.caster, "ohandattack", targets, { is_proc = true }))
        end
    end
}
