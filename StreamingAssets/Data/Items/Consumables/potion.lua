-- Heals one ally for 10 HP in battle.
return {
    battleEffect = function(a)
        a:healItem(10, a.caster, a:getChosenTargets())
    end
}
