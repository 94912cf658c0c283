-- Takes 10 HP from the ally and heals the caster for it.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do t:takeDamage(10) end
        a:heal(10, a.caster, { a.caster })
    end
}
