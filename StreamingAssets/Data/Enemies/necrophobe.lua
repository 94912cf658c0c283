-- Shows Reforge from the start. While a Barrier stands and another has fallen she winds up
-- Reforge; once none stands the wall is gone and so is her Reforge. Otherwise she winds up a
-- Heavy Blow at a random member of the party.
return {
    onBattleStart = function(ai)
        local me = ai:getSelf()
        coroutine.yield(ai:applyStatus("rift_reforge", me, me, nil, true))
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        if me:hasStatus("rift_reforge") then
            local standing = 0
            for u in ai:GetLivingAlliesOf(me) do
                if u:hasTag("rift_ward") then standing = standing + 1 end
            end
            if standing == 0 then
                me:removeStatus("rift_reforge")
            elseif standing < 4 then
                ai:SetPendingAction(me, "reforge", { me })
                return
            end
        end
        ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
    end
}
