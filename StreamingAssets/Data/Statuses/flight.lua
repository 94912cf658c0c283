-- In the air, bobbing over its place: nothing can aim at its bearer. One turn of it wears off at the end of each of its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:SetPassiveBattleVar("hide_targeting", true)
        self:registerHook("onTurnEnd")
        self:registerHook("onStatusExpire")
        unit:enableFlightHover(0.05, 0.2)
    end,
    onStatusExpire = function(unit, self)
        unit:disableFlightHover()
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end
}
