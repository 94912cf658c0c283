-- The ally gets a barrier worth the caster's HP; the caster drops to 1 HP.
return {
    onExecute = function(a)
        local hp = math.floor(a.caster:getHP())
        for t in a:getChosenTargets() do t:addBarrier(hp, a.caster) end
        a.caster:setCurrHP(1)
    end
}
