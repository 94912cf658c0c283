-- Puts Berserk on the target for 3 turns.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("berserk", t, a.caster, 3)
        end
    end
}
