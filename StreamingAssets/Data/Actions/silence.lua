-- Silence on one foe for 3 turns, for 3 MP, after a short wind-up.
return {
    getCost = function(a) return 3 end,
    getChargeTime = function(a) return 30 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("silence", t, a.caster, 3)
        end
    end
}
