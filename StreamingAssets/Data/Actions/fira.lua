-- A magic hit at three times the caster's Attack, for 8 MP, after a long wind-up.
return {
    sounds = { cast = "battle/fireball", hit = "battle/fire_hit" },
    getCost = function(a) return 8 end,
    getChargeTime = function(a) return 100 end,
    onExecute = function(a)
        local power = 3 * a.caster:getFinalStat("mhandattack")
        coroutine.yield(a:hitAttempt(power, {}, a.caster, a:getChosenTargets()))
    end
}
