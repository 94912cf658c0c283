-- Bites a random member of the party after a short wind-up.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "bite", { ai:GetRandomEnemyOf(me) })
    end
}
