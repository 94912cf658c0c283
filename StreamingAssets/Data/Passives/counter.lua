-- After a physical hit taken, strikes back at the attacker.
return {
    onApply = function(self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        if hitType == "physical" and attacker and not attacker:equals(unit) and unit:getHP() > 0 then
            coroutine.yield(self:executeImmediate(unit, "attack", { attacker }, { is_proc = true }))
        end
    end
}
