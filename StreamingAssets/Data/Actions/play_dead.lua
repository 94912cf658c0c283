-- Playing Dead on the caster until its next turn; its allies see it fall.
return {
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("playing_dead", t, a.caster, 1)
            coroutine.yield(t:fakeFall())
        end
    end
}
