-- Fills one ally's HP and MP, in battle or from the party menu's Items page.
return {
    battleEffect = function(a)
        local t = a:getFirstTarget()
        if t then
            a:healItem(t:getMaxHP(), a.caster, { t })
            t:gainMP(t:getMaxMP())
        end
    end,
    fieldEffect = function(ctx)
        local m = ctx:getFirstTarget()
        m:setCurrHP(m:getFinalStat("maxhp"))
        m:setCurrMP(m:getFinalStat("maxmp"))
    end
}
