-- Snared on one foe, marking its row.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("snared", t, a.caster, 3)
        end
    end
}
