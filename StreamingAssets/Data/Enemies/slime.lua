-- Attacks a random member of the party.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:StartChargingAction(me, "attack", { ai:GetRandomEnemyOf(me) })
    end
}
