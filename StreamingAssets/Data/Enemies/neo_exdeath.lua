-- The core mends a hurt part with Rift Mend and calls a fallen Grand Cross back with Rift Rebirth.
-- The moment its last part falls it takes Rift Collapse and winds up Meltdown.
local core

local function partsStanding(me)
    local parts = 0
    for u in core:GetLivingAlliesOf(me) do
        if u:hasTag("rift_ward") then parts = parts + 1 end
    end
    return parts
end

return {
    onBattleStart = function(ai)
        core = ai
        ai:registerHook("onAllyDeath")
    end,
    onAllyDeath = function(me, ally, killer)
        if core == nil then return end
        if partsStanding(me) == 0 then
            core:applyStatus("rift_collapse", me, me)
            core:SetPendingAction(me, "meltdown", core:GetLivingEnemiesOf(me))
        elseif ally:getName() == "Grand Cross" then
            me:setBattleVar("rebirth_row", ally:getRow())
            me:setBattleVar("rebirth_column", ally:getColumn())
            core:SetPendingAction(me, "rift_rebirth", { me })
        end
    end,
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        if me:hasStatus("rift_collapse") then
            ai:SetPendingAction(me, "meltdown", ai:GetLivingEnemiesOf(me))
            return
        end
        local hurt
        for u in ai:GetLivingAlliesOf(me) do
            if u:hasTag("rift_ward") and u:getHPPercent() < 1 and (hurt == nil or u:getHP() / u:getMaxHP() < hurt:getHP() / hurt:getMaxHP()) then
                hurt = u
            end
        end
        if hurt then
            ai:SetPendingAction(me, "rift_mend", { hurt })
        else
            ai:SetPendingAction(me, "heavy_blow", { ai:GetRandomEnemyOf(me) })
        end
    end
}
