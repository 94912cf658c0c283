-- A barrier on the caster worth twice its current MP, for 4 MP.
return {
    getCost = function(a) return 4 end,
    onExecute = function(a)
        a.caster:addBarrier(2 * a.caster:getMP(), a.caster)
    end
}
