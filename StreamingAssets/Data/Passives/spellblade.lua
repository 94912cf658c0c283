-- After each Attack that lands, a magic hit at half the caster's Attack.
return {
    onApply = function(self)
        self:registerHook("onHit")
    end,
    onHit = function(unit, target, damage, isCrit, action, hitType, self)
        if action and action:getId() == "attack" and target:getHP() > 0 then
            coroutine.yield(self:hitAttempt(unit:getFinalStat("mhandattack") * 0.5, {}, unit, { target }, true))
        end
    end
}
