-- Every member carries it. As its bearer's turn ends it records each ally as they stand -
-- life, HP, MP, barrier, readiness, charge, buffs and debuffs, stat changes, cooldowns,
-- guard and row - in the battle var reset_snapshots_by_target_<bearer id>, keyed by ally id.
local function list(items)
    local out = {}
    for x in items do table.insert(out, x) end
    return out
end

local function capture(u)
    local s = {
        alive = u:getHP() >= 1, hp = u:getHP(), mp = u:getMP(), barrier = u:getBarrier(),
        rp = u:getRP(), cp = u:getCP(), defending = u:isDefending(), row = u:getRow(),
        mods = u:getBattleModifiers(), statuses = {}, cooldowns = {}
    }
    local charge = u:getPendingCharge()
    if charge then
        s.charge = charge:getId()
        s.targets = list(charge:getTargets())
    end
    for _, group in ipairs({ list(u:getBuffs()), list(u:getDebuffs()) }) do
        for _, st in ipairs(group) do
            table.insert(s.statuses, { id = st:getId(), turns = st:getRemainingTurns(), applier = st:getCaster() })
        end
    end
    for id in u:getActiveActionIds() do
        s.cooldowns[id] = u:getActionCooldown(id)
    end
    return s
end

return {
    onApply = function(self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        local snapshots = {}
        for ally in self:GetAllAlliesOf(unit) do
            snapshots[tostring(ally:getUnitID())] = capture(ally)
        end
        self:SetBattleVar("reset_snapshots_by_target_" .. unit:getUnitID(), snapshots)
    end
}
