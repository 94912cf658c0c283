-- Berserk on the target for 3 turns, for 4 MP, after a wind-up.
return {
    getCost = function(a) return 4 end,
    getChargeTime = function(a) return 15 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("berserk", t, a.caster, 3)
        end
    end
}
