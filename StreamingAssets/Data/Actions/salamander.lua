-- Calls the Salamander to the caster's side for 5 turns, for 4 MP.
return {
    getCost = function(a) return 4 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("salamander", t, a.caster, 5)
        end
    end
}
