-- While no member of the party carries Doom, it winds up Doom on two of them; otherwise a Heavy
-- Blow.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        local marks = {}
        for u in ai:GetLivingEnemiesOf(me) do
            if u:hasStatus("doom") then
                ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
                return
            end
            if #marks < 2 then table.insert(marks, u) end
        end
        if #marks == 2 then
            ai:SetPendingAction(me, "doom", marks)
        else
            ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
        end
    end
}
