-- A magic hit from this member burns the foe for 2 turns.
return {
    onApply = function(self)
        self:registerHook("onHit")
    end,
    onHit = function(unit, target, damage, isCrit, action, hitType, self)
        if hitType == "magic" and target:getHP() > 0 then
            self:applyStatus("burn", target, unit, 2)
        end
    end
}
