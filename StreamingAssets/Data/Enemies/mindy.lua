-- Raises a fallen sister when one lies dead; otherwise winds up a Heavy Blow at a random member
-- of the party.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        for u in ai:GetAllAlliesOf(me) do
            if not u.isAlive and u:hasTag("sister") then
                ai:SetPendingAction(me, "revive", { u })
                return
            end
        end
        ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
    end
}
