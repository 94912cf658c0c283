-- A magic hit from this member burns the foe for as many turns as the member has Brains.
return {
    onApply = function(self)
        self:registerHook("onHit")
    end,
    onHit = function(unit, target, damage, isCrit, action, hitType, self)
        local brains = math.floor(unit:getFinalStat("brains"))
        if hitType == "magic" and target:getHP() > 0 and brains > 0 then
            self:applyStatus("burn", target, unit, brains)
        end
    end
}
