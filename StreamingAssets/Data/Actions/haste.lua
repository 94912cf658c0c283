-- Haste on one ally for 3 turns, for 4 MP.
return {
    sounds = { cast = "battle/haste" },
    getCost = function(a) return 4 end,
    getChargeTime = function(a) return 50 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("haste", t, a.caster, 3)
        end
    end
}
