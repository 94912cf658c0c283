-- Regrows a fallen Mould Colony when one lies dead; otherwise winds up a Heavy Blow.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        for u in ai:GetAllEnemies() do
            if u:getEnemyId() == "myconid" and not u.isAlive then
                ai:SetPendingAction(me, "regrow", { u })
                return
            end
        end
        ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
    end
}
