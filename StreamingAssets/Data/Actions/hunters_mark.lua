-- A mark of the caster's own on one foe, for the whole battle.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("hunters_mark", t, a.caster)
        end
    end
}
