-- A magic hit at four times the caster's Magic Attack, for 8 MP, after a wind-up.
local helper = require("helper")
local estimates = require("estimates")

return {
    getTargetTooltip = function(a) return estimates.magic(a, 4) end,
    sounds = { cast = "battle/fireball", hit = "battle/fire_hit" },
    getCost = function(a) return 8 end,
    getChargeTime = function(a) return 75 end,
    onExecute = function(a)
        local power = 4 * a.caster:getFinalStat("magicattack")
        helper.waitForProjectile(a.caster, a:getChosenTargets(), "fireball")
        coroutine.yield(a:hitAttempt(power, {}, a.caster, a:getChosenTargets()))
    end
}
