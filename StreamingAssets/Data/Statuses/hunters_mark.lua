-- Neither buff nor debuff: one mark per marker, lasting the battle. Each hit the marked unit
-- takes gives the marker 10 readiness.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        local marker = self:getCaster()
        if marker then
            marker:setRP(marker:getRP() + 10)
        end
    end
}
