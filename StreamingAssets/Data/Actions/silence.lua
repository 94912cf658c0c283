-- Silence on one foe for 3 turns, for 3 MP, after a short wind-up.
return {
    sounds = { cast = "battle/silence" },
    getCost = function(a) return 3 end,
    getChargeTime = function(a) return 30 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("silence", t, a.caster, 3)
        end
    end
}
