-- Its bearer's Spells need no charge; the first charged Spell it casts uses it up.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("modifyChargeTime")
        self:registerHook("onActionExecuted")
    end,
    modifyChargeTime = function(unit, action, chargeTime, self)
        if action:getType() == "spell" then return 0 end
    end,
    onActionExecuted = function(action, self)
        if action:getType() == "spell" and action:getBaseChargeTime() > 0 then
            action:getCaster():removeStatus("quickened")
        end
    end
}
