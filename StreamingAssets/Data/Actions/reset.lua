-- Puts the target back to Time Anchor's record of them at the end of the caster's last turn:
-- life, HP, MP, barrier, readiness, charge, buffs and debuffs (turns and appliers), stat changes,
-- cooldowns, guard and row. Castable once the caster has had a turn.
local function snapshots(a)
    return a.caster and a:GetBattleVar("reset_snapshots_by_target_" .. a.caster:getUnitID())
end

return {
    getCost = function(a) return 8 end,
    canCast = function(a)
        return type(snapshots(a)) == "table"
    end,
    onExecute = function(a)
        local all = snapshots(a)
        if type(all) ~= "table" then return end
        for t in a:getChosenTargets() do
            local s = all[tostring(t:getUnitID())]
            if s then
                if s.alive and t:getHP() < 1 then
                    a:heal(1, a.caster, { t }, false)
                end
                t:setCurrHP(s.hp)
                t:setCurrMP(s.mp)
                t:setBarrier(s.barrier)
                local charge = t:getPendingCharge()
                if charge and charge:getId() ~= s.charge then t:clearPendingCharge() end
                if s.charge and not t:getPendingCharge() then
                    a:SetPendingAction(t, s.charge, s.targets)
                end
                t:setRP(s.rp)
                if s.charge then t:setCP(s.cp) end
                local now = {}
                for st in t:getBuffs() do table.insert(now, st:getId()) end
                for st in t:getDebuffs() do table.insert(now, st:getId()) end
                for _, id in ipairs(now) do
                    coroutine.yield(t:removeStatusBlocking(id))
                end
                for _, st in ipairs(s.statuses) do
                    local turns = st.turns >= 0 and st.turns or nil
                    a:applyStatus(st.id, t, st.applier, turns, true, true)
                end
                t:setBattleModifiers(s.mods)
                for id in t:getActiveActionIds() do
                    t:setActionCooldown(id, s.cooldowns[id] or 0)
                end
                t:setDefending(s.defending)
                t:setRow(s.row)
            end
        end
    end
}
