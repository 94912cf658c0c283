-- Puts Doom, counting 6 turns, on every foe it is aimed at, after a wind-up.
return {
    getChargeTime = function(a) return 60 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("doom", t, a.caster, 6)
        end
    end
}
