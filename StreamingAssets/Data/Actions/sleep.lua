-- Sleep on one foe for 2 turns, for 4 MP.
return {
    sounds = { cast = "battle/sleep" },
    getCost = function(a) return 4 end,
    getChargeTime = function(a) return 50 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("sleep", t, a.caster, 2)
        end
    end
}
