-- Carries Adaptive Shell. Hurt to half or worse, it winds up Dispel on a member who carries a buff; otherwise a Heavy Blow.
return {
    onBattleStart = function(ai)
        local me = ai:getSelf()
        coroutine.yield(ai:applyStatus("adaptive_shell", me, me, nil, true))
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        if me:getHPPercent() <= 0.5 then
            for u in ai:GetLivingEnemiesOf(me) do
                if #u:getBuffs() > 0 then
                    ai:SetPendingAction(me, "aegis_dispel", { u })
                    return
                end
            end
        end
        ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
    end
}
