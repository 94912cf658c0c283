-- Attacks a random member of the party every turn.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "attack", { ai:GetRandomEnemyOf(me) })
    end
}
