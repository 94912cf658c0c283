-- Heals 5 HP.
return {
    onExecute = function(a)
        a:heal(5, a.caster, a:getChosenTargets())
    end
}
