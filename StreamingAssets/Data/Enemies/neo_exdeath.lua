-- The core is Warded while its parts stand. It mends a hurt part with Rift Mend and calls a fallen
-- Grand Cross back with Rift Rebirth; when a part falls the others take Rift Fury. The moment its
-- last part falls it sheds its ward, takes Rift Collapse and Hatred, and winds up Meltdown.
local core

local function partsStanding(me)
    local parts = 0
    for u in core:GetLivingAlliesOf(me) do
        if u:hasTag("rift_ward") then parts = parts + 1 end
    end
    return parts
end

local function enrageParts(me)
    for u in core:GetLivingAlliesOf(me) do
        if u:hasTag("rift_ward") and not u:hasStatus("rift_fury") then
            core:applyStatus("rift_fury", u, me)
        end
    end
end

local function collapse(me)
    coroutine.yield(me:removeStatusBlocking("rift_warded"))
    coroutine.yield(core:applyStatus("zu_interrupt", me, me))
    coroutine.yield(core:applyStatus("rift_collapse", me, me))
    core:SetPendingAction(me, "meltdown", core:GetLivingEnemiesOf(me))
end

return {
    onBattleStart = function(ai)
        core = ai
        ai:registerHook("onAllyDeath")
        local me = ai:getSelf()
        me:setBattleVar("parts", partsStanding(me))
        coroutine.yield(ai:applyStatus("rift_warded", me, me, nil, true))
    end,
    onAllyDeath = function(me, ally, killer)
        if core == nil or me:hasStatus("rift_collapse") then return end
        if partsStanding(me) == 0 then
            collapse(me)
            return
        end
        enrageParts(me)
        if ally:getName() == "Grand Cross" then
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
        local parts = partsStanding(me)
        if parts == 0 then
            collapse(me)
            return
        end
        if parts < (me:getBattleVar("parts") or 0) then enrageParts(me) end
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
