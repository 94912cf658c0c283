-- With fewer than three rats of her brood standing she calls one in; otherwise she strikes.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        local brood = 0
        for u in ai:GetLivingAlliesOf(me) do
            if u:getEnemyId() == "sandstalker" then brood = brood + 1 end
        end
        if brood < 3 then
            ai:SetPendingAction(me, "brood_call", { me })
        else
            ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
        end
    end
}
