-- Gives up the turn and comes back right after the next unit's.
return {
    onExecute = function(a)
        a.caster:stall()
    end
}
