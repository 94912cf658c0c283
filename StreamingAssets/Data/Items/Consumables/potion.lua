-- Heals one ally for 10 HP, in battle or from the party menu's Items page.
return {
    battleEffect = function(a)
        a:healItem(10, a.caster, a:getChosenTargets())
    end,
    fieldEffect = function(ctx)
        local m = ctx:getFirstTarget()
        m:setCurrHP(math.min(m:getCurrHP() + 10, m:getFinalStat("maxhp")))
    end
}
