-- Reraise on one ally for the battle, for 8 MP.
return {
    getCost = function(a) return 8 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("reraise", t, a.caster, None)
        end
    end
}
