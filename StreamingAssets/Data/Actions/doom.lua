-- Puts Doom, counting 6 turns, on the foes it is aimed at, after a wind-up; the aim stays on
-- them rather than spreading to the whole side.
return {
    getChargeTime = function(a) return 60 end,
    liveTargets = function(a)
        local living = {}
        for t in a:getTargets() do
            if t.isAlive then table.insert(living, t) end
        end
        return living
    end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("doom", t, a.caster, 6)
        end
    end
}
