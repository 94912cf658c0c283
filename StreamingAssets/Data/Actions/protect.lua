-- Protect on one ally for 3 turns, for 3 MP.
return {
    sounds = { cast = "battle/protect" },
    getCost = function(a) return 3 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("protect", t, a.caster, 3)
        end
    end
}
