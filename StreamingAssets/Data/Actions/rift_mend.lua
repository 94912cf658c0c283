-- Heals the ally it is aimed at for a quarter of its Max HP.
return {
    getChargeTime = function(a) return 18 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            a:heal(t:getMaxHP() / 4, a.caster, { t })
        end
    end
}
