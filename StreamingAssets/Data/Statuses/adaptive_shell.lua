-- Remembers the kind of the last hit taken and halves damage of that kind.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        self:SetPassiveBattleVar("last", hitType)
    end,
    onCalculateStat = function(member, stat, self)
        local last = self:GetPassiveBattleVar("last")
        if stat == "incoming" .. tostring(last) .. "damagepercent" then
            return { flat = -0.5 }
        end
    end
}
