-- Restores 10 MP to one ally, in battle or from the party menu's Items page.
return {
    battleEffect = function(a)
        local t = a:getFirstTarget()
        if t then t:gainMP(10) end
    end,
    fieldEffect = function(ctx)
        local m = ctx:getFirstTarget()
        m:setCurrMP(math.min(m:getCurrMP() + 10, m:getFinalStat("maxmp")))
    end
}
