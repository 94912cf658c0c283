-- Heals an ally for 5 HP and gives back 5 MP, for 2 MP.
return {
    getCost = function(a) return 2 end,
    onExecute = function(a)
        a:heal(5, a.caster, a:getChosenTargets())
        for t in a:getChosenTargets() do t:gainMP(5) end
    end
}
