-- Lunges at a random member of the party.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "lunge", { ai:GetRandomEnemyOf(me) })
    end
}
