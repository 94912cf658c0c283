-- Sheds Scale Dust, a spell, over a random member of the party.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "scale_dust", { ai:GetRandomEnemyOf(me) })
    end
}
