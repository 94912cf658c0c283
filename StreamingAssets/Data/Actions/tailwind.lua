-- Haste on one ally for 2 turns.
return {
    onExecute = function(a)
        for _, t in ipairs(a:getChosenTargets()) do
            a:applyStatus("haste", t, a.caster, 2)
        end
    end
}
