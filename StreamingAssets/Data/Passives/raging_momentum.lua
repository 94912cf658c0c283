-- Attack +1 for each enemy this member has felled in the battle.
return {
    onApply = function(self)
        self:registerHook("onKill")
    end,
    onKill = function(unit, target, overflow, self)
        unit:addBattleStatModifier({ stat = "mhandattack", type = "flat", value = 1 })
    end
}
