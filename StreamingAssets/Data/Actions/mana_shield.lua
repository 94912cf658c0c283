-- Spends all the caster's MP on a barrier worth as much on the target.
return {
    onExecute = function(a)
        local mp = a.caster:getMP()
        a.caster:setCurrMP(0)
        for t in a:getChosenTargets() do
            t:addBarrier(mp, a.caster)
        end
    end
}
