-- Calls two Feeder Mice with Summon while fewer than two stand; otherwise winds up a Heavy Blow.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        local mice = 0
        for u in ai:GetLivingAlliesOf(me) do
            if u:getEnemyId() == "worm" then mice = mice + 1 end
        end
        if mice < 2 then
            ai:SetPendingAction(me, "olgoi_summon", { me })
        else
            ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
        end
    end
}
