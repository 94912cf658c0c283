-- Alone, it splits off a clone; with a fellow beside it, it winds up its tongue.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        if #ai:GetLivingAlliesOf(me) < 2 then
            ai:SetPendingAction(me, "sting_chameleon_clone", { me })
        else
            ai:SetPendingAction(me, "sting_chameleon_tongue", { ai:GetRandomEnemyOf(me) })
        end
    end
}
