-- Winds up Doom on two members that carry none; with fewer than two to doom, a Heavy Blow.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        local marks = {}
        for u in ai:GetLivingEnemiesOf(me) do
            if #marks < 2 and not u:hasStatus("doom") then table.insert(marks, u) end
        end
        if #marks == 2 then
            ai:SetPendingAction(me, "doom", marks)
        else
            ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
        end
    end
}
