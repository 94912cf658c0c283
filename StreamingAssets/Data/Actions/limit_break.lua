-- Doubles the target's core stats for 4 turns (max HP follows Heart). Once a battle.
return {
    getDescription = function(a)
        local c = a:getCaster()
        return "Doubles the target's core stats for 4 turns: +" .. math.floor(c:getFinalStat("arms")) .. " Arms, +"
            .. math.floor(c:getFinalStat("heart")) .. " Heart and the rest alike. Once a battle."
    end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:applyStatus("limit_break", t, a.caster, 4)
        end
    end
}
