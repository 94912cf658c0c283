-- After a wind-up, a blast at every living foe for three times the caster's Attack; then the
-- caster falls.
return {
    getChargeTime = function(a) return 50 end,
    onExecute = function(a)
        local foes = a:GetLivingEnemiesOf(a.caster)
        coroutine.yield(a:hitAttempt(3 * a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, foes))
        a.caster:takeDamage(math.ceil(a.caster:getHP() + a.caster:getBarrier()))
    end
}
