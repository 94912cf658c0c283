-- Shell on one ally for 3 turns, for 3 MP.
return {
    sounds = { cast = "battle/shell" },
    getCost = function(a) return 3 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("shell", t, a.caster, 3)
        end
    end
}
