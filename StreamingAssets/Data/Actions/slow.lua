-- Slow on one foe for 3 turns, for 4 MP.
return {
    sounds = { cast = "battle/slow" },
    getCost = function(a) return 4 end,
    getChargeTime = function(a) return 50 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("slow", t, a.caster, 3)
        end
    end
}
