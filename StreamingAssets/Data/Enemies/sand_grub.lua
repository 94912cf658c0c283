-- Winds up a Heavy Blow at a random member of the party; as it falls, it leaves a note in the log.
return {
    onBattleStart = function(ai)
        ai:registerHook("onDeath")
    end,
    onLoad = function(ai)
        ai:registerHook("onDeath")
    end,
    onDeath = function(me)
        me:bark("The burrow falls quiet.", nil)
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
    end
}
