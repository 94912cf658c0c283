-- Wards an unwarded ally that is no fungus itself; with none to ward, winds up a Heavy Blow.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        for u in ai:GetLivingAlliesOf(me) do
            if not u:hasTag("fungus") and not u:hasStatus("protect") then
                ai:SetPendingAction(me, "warding_tether", { u })
                return
            end
        end
        ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
    end
}
