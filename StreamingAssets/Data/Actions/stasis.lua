-- Stops one foe for 2 turns, for 6 MP.
return {
    getCost = function(a) return 6 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("stun_nondiminishing", t, a.caster, 2)
        end
    end
}
