-- Breaks off whatever the target is charging, then strikes it at twice the caster's Magic Attack,
-- for 6 MP, after a wind-up.
local estimates = require("estimates")

return {
    getTargetTooltip = function(a) return estimates.magic(a, 2) end,
    getCost = function(a) return 6 end,
    getChargeTime = function(a) return 50 end,
    onExecute = function(a)
        coroutine.yield(a:interrupt(a.caster, a:getChosenTargets(), { "all" }))
        coroutine.yield(a:hitAttempt(2 * a.caster:getFinalStat("magicattack"), {}, a.caster, a:getChosenTargets()))
    end
}
