-- Crit Chance +100; the bearer's next crit spends it.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onCrit")
    end,
    onCrit = function(unit, target, damage, self)
        unit:removeStatus("sharpened")
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "critchance" then
            return { flat = 100 }
        end
    end
}
