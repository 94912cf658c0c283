-- Winds up a thrown weapon at a random member of the party. Every throw that lands drags the
-- target into the front row and adds a stack of Arsenal to the Weapon Master.
return {
    onBattleStart = function(ai)
        ai:registerHook("onHit")
        ai:registerHook("modifyChargeTime")
    end,
    modifyChargeTime = function(me, action, time)
        if action:getId() == "weapon_throw" and time < 100 then return 100 end
        return time
    end,
    onHit = function(me, target, damage, isCrit, action)
        if action == nil or action:getId() ~= "weapon_throw" then return end
        action:applyStatus("arsenal", me, me, 1)
        if target:getRow() ~= 0 then
            coroutine.yield(target:setRow(0))
        end
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "weapon_throw", { ai:GetRandomEnemyOf(me) })
    end
}
