-- Winds up a thrown weapon at a random member of the party. Every Weapon Throw that lands drags
-- the target into the front row and adds a stack of Arsenal to the Weapon Master.
return {
    onBattleStart = function(ai)
        ai:registerHook("onHit")
    end,
    onHit = function(me, target, damage, isCrit, action)
        if action == nil or (action:getId() ~= "weapon_throw" and action:getId() ~= "master_throw") then return end
        action:applyStatus("arsenal", me, me, 1)
        if target:getRow() ~= 0 then
            coroutine.yield(target:setRow(0))
        end
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        ai:SetPendingAction(me, "master_throw", { ai:GetRandomEnemyOf(me) })
    end
}
