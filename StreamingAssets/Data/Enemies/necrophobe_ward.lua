-- A minion of the Necrophobe: Cures her when she is hurt and Empowers her otherwise.
return {
    onLoad = function(ai)
        local me = ai:getSelf()
        coroutine.yield(ai:applyStatus("minion", me, me, nil, true))
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        for u in ai:GetLivingAlliesOf(me) do
            if not u:hasTag("rift_ward") then
                if u:getHPPercent() < 1 then
                    ai:SetPendingAction(me, "cure", { u })
                else
                    ai:SetPendingAction(me, "empower", { u })
                end
                return
            end
        end
        ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
    end
}
