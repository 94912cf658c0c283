-- Snuggles up to every one of its living allies, itself included.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "snuggle", ai:GetLivingAlliesOf(me))
    end
}
