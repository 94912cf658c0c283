-- Sheds Scale Dust, a spell, over a random member of the party.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:StartChargingAction(me, "scale_dust", { ai:GetRandomEnemyOf(me) })
    end
}
