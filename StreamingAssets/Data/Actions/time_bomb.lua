-- A Time Bomb on one foe, going off in 3 turns, for 4 MP.
return {
    getCost = function(a) return 4 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("time_bomb", t, a.caster, 3)
        end
    end
}
