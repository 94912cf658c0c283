-- Bursts a corpse (a fallen foe's bones or a fallen ally's body): every living foe of the caster
-- takes the corpse's max HP as magic damage. Castable only while a corpse lies on the field.
return {
    getCost = function(a) return 5 end,
    getChargeTime = function(a) return 50 end,
    canCast = function(a)
        return a:GetCorpses().Count > 0
    end,
    onExecute = function(a)
        local corpse = a:getFirstTarget()
        if corpse == nil or not corpse:hasRemains() then return end
        local power = math.floor(corpse:getMaxHP())
        corpse:consumeRemains(true)
        coroutine.yield(a:hitAttempt(power, {}, a.caster, a:GetLivingEnemiesOf(a.caster)))
    end
}
