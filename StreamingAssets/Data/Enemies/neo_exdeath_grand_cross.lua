-- Carries Hatred from the start. Winds up a Heavy Blow at a random member of the party.
return {
    onBattleStart = function(ai)
        local me = ai:getSelf()
        coroutine.yield(ai:applyStatus("zu_interrupt", me, me, nil, true))
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
    end
}
