-- With all three sisters standing she leads the Delta Attack on the whole party; she raises a
-- fallen sister; otherwise she winds up a Heavy Blow.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        local sisters = 0
        for u in ai:GetAllAlliesOf(me) do
            if u:hasTag("sister") then
                if not u.isAlive then
                    ai:SetPendingAction(me, "revive", { u })
                    return
                end
                sisters = sisters + 1
            end
        end
        if sisters >= 3 then
            ai:SetPendingAction(me, "delta_attack", ai:GetLivingEnemiesOf(me))
        else
            ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
        end
    end
}
