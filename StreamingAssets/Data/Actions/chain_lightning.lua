-- A magic hit at one and a half times the caster's Attack, then arcs at half that into up to
-- two other living foes, for 5 MP, after a wind-up.
local helper = require("helper")

return {
    sounds = { cast = "battle/thunder" },
    getCost = function(a) return 5 end,
    getChargeTime = function(a) return 40 end,
    onExecute = function(a)
        local power = 1.5 * a.caster:getFinalStat("mhandattack")
        local first = a:getFirstTarget()
        helper.waitForProjectile(a.caster, a:getChosenTargets(), "spark")
        coroutine.yield(a:hitAttempt(power, {}, a.caster, a:getChosenTargets()))
        local arcs = {}
        for foe in a:GetLivingEnemiesOf(a.caster) do
            if #arcs < 2 and (first == nil or not foe:equals(first)) then table.insert(arcs, foe) end
        end
        if #arcs > 0 then
            coroutine.yield(a:hitAttempt(power / 2, {}, a.caster, arcs, true))
        end
    end
}
