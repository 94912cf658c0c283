-- Claws at once, then winds up Almagest on the whole party, turn and turn about.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        if me:getBattleVar("clawed") == true then
            me:setBattleVar("clawed", false)
            ai:SetPendingAction(me, "almagest", ai:GetLivingEnemiesOf(me))
        else
            me:setBattleVar("clawed", true)
            ai:SetPendingAction(me, "attack", { ai:GetRandomEnemyOf(me) })
        end
    end
}
