-- Each magic hit from this member gives them a barrier of 3.
return {
    onApply = function(self)
        self:registerHook("onHit")
    end,
    onHit = function(unit, target, damage, isCrit, action, hitType, self)
        if hitType == "magic" then unit:addBarrier(3, unit) end
    end
}
