-- Vanished on the caster until its next turn, and Sharpened for a sure crit on its next hit.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("sharpened", t, a.caster, 1)
            a:applyStatus("vanished", t, a.caster, 1)
        end
    end
}
