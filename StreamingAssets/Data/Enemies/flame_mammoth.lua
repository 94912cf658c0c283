-- Its smouldering coat shrugs off fire: half of what a Fireball takes off it comes back at once.
-- It winds up a Heavy Blow at a random member of the party.
return {
    onBattleStart = function(ai)
        ai:registerHook("onHitTaken")
    end,
    onHitTaken = function(attacker, me, damage, crit, action, hitType)
        if action ~= nil and action:getId() == "fireball" and me.isAlive then
            me:setCurrHP(me:getHP() + math.ceil(damage / 2))
        end
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
    end
}
