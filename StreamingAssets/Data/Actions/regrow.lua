-- Brings the fallen ally it is aimed at back with half its HP.
return {
    getChargeTime = function(a) return 100 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            if t:getHP() <= 0 then
                a:heal(t:getMaxHP() / 2, a.caster, { t }, false)
            end
        end
    end
}
