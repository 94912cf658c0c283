-- Stands En Garde for the whole duel and attacks every turn.
return {
    onBattleStart = function(ai)
        local me = ai:getSelf()
        ai:applyStatus("en_garde", me, me, 1)
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "attack", { ai:GetRandomEnemyOf(me) })
    end
}
