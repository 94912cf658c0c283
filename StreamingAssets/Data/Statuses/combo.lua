-- Hits deal 20% more damage; the Combo passive puts it on after an Attack and takes it off after anything else.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("calculateDamageDealt")
    end,
    calculateDamageDealt = function(unit, target, damage, isPhysical, self)
        return damage * 1.2
    end,
    previewDamageDealt = function(unit, target, damage, isPhysical, self)
        return damage * 1.2
    end
}
