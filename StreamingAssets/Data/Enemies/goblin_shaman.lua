-- Winds up a Fireball at a random member of the party.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "fireball", { ai:GetRandomEnemyOf(me) })
    end
}
