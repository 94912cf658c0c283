-- Calls the Wisp to an ally's side for 5 turns, for 4 MP, after a short charge.
return {
    getCost = function(a) return 4 end,
    getChargeTime = function(a) return 30 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("wisp", t, a.caster, 5)
        end
    end
}
