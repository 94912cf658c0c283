-- Up in the air (the Jump status) while it charges, then down on the foe at twice the
-- caster's Attack.
return {
    getChargeTime = function(a) return 100 end,
    beforeCharge = function(a)
        a:applyStatus("jump", a.caster, a.caster)
    end,
    onExecute = function(a)
        a.caster:removeStatus("jump")
        coroutine.yield(a:hitAttempt(2 * a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, a:getChosenTargets()))
    end
}
