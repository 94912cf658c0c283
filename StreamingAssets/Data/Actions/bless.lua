-- Blessed on one ally until its next Skill, for 4 MP.
return {
    getCost = function(a) return 4 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("blessed", t, a.caster)
        end
    end
}
