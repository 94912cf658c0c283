-- Lunges at a random member of the party: a charged strike, so instant enemy turns still leave
-- the party time to act.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:StartChargingAction(me, "lunge", { ai:GetRandomEnemyOf(me) })
    end
}
