-- Brings one fallen ally back with 10 HP.
return {
    battleEffect = function(a)
        for t in a:getChosenTargets() do
            if t:getHP() <= 0 then
                a:healItem(10, a.caster, { t }, false)
            end
        end
    end
}
