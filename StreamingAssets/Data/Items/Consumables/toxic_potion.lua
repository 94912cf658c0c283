-- Poisons the enemy it is thrown at for 3 turns.
return {
    battleEffect = function(a)
        local t = a:getFirstTarget()
        if t then a:applyStatus("poison", t, a.caster, 3) end
    end
}
