-- Holds a grudge against whoever last hit it: a Rake it is charging turns on them the moment the
-- hit lands.
local GRUDGE = "saurian_grudge"

return {
    onBattleStart = function(ai)
        ai:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, me, damage, isCrit, action, hitType)
        if attacker == nil or attacker.isEnemy then return end
        me:setBattleVar(GRUDGE, attacker:getUnitID())
        local charge = me:getPendingCharge()
        if charge ~= nil then
            charge:setTargets({ attacker })
        end
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "rake", { ai:GetRandomEnemyOf(me) })
    end
}
