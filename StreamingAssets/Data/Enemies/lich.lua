-- Its next move after a member fells a Skeleton is aimed at that member; it raises its fallen
-- Skeletons; otherwise it winds up a Heavy Blow at a random member of the party.
local hated = nil
return {
    onBattleStart = function(ai)
        hated = nil
        ai:registerHook("onAllyDeath")
    end,
    onAllyDeath = function(me, ally, killer)
        if killer ~= nil and not killer.isEnemy and ally:getEnemyId() == "skeleton" then
            hated = killer
        end
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        if hated ~= nil and hated.isAlive then
            ai:SetPendingAction(me, "heavy_blow", { hated })
            hated = nil
            return
        end
        hated = nil
        local fallen = {}
        for u in ai:GetAllAlliesOf(me) do
            if not u.isAlive and u:getEnemyId() == "skeleton" then
                table.insert(fallen, u)
            end
        end
        if #fallen > 0 then
            ai:SetPendingAction(me, "revive", fallen)
        else
            ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
        end
    end
}
