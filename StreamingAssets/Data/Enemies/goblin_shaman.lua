-- Winds up a Fireball at a random member of the party.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:StartChargingAction(me, "fireball", { ai:GetRandomEnemyOf(me) })
    end
}
