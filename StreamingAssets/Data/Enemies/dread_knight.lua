-- Escort Protocol: at the start of the fight it takes Oathbound, a turn for every Earlier Build
-- that stands with it, and guards each of them: a hit aimed at one lands on the Knight. It winds
-- up a Heavy Blow each turn.
return {
    onBattleStart = function(ai)
        local me = ai:getSelf()
        local escorts = 0
        for u in ai:GetLivingAlliesOf(me) do
            if u:getEnemyId() == "oathsworn" then
                escorts = escorts + 1
                ai:applyStatus("guarded", u, me)
            end
        end
        if escorts > 0 then
            ai:applyStatus("oathbound", me, me, escorts)
        end
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
    end
}
