-- Heals each ally it is aimed at for 10 HP, for 4 MP, after a wind-up.
return {
    getCost = function(a) return 4 end,
    getChargeTime = function(a) return 100 end,
    getTargetTooltip = function(a)
        return "Healing: " .. math.floor(a:previewHealing(a:getCaster(), a:getFirstTarget(), 10))
    end,
    onExecute = function(a)
        a:heal(10, a.caster, a:getChosenTargets())
    end
}
