-- Helpers for events: rows that answer to a member's job or personality, and the plain
-- outcomes many events share. Each outcome ends on a result page.
local gates = {}

function gates.withJob(job)
    for _, member in ipairs(GetParty()) do
        if member:getCurrentJob() == job then return member end
    end
end

function gates.withPersonality(personality)
    for _, member in ipairs(GetParty()) do
        if member:getPersonality() == personality then return member end
    end
end

-- A row offered only while someone in the party has the job: "[Job] Name verb".
function gates.jobRow(options, job, verb, row)
    local member = gates.withJob(job)
    if not member then return end
    row.text = "[" .. GetJobDisplayName(job) .. "] " .. member:getName() .. " " .. verb
    table.insert(options, row)
    return member
end

function gates.others(member)
    local list = {}
    for _, m in ipairs(GetParty()) do
        if not m:isSameUnit(member) then table.insert(list, m) end
    end
    return list
end

function gates.has(itemId)
    for _, slot in ipairs(GetInventoryItems()) do
        if slot.id == itemId then return true end
    end
    return false
end

-- Everyone's HP moves by a share of their max HP (never below 1).
function gates.hp(share)
    for _, m in ipairs(GetParty()) do
        local max = m:getFinalStat("maxhp")
        m:setCurrHP(math.floor(math.max(1, math.min(max, m:getCurrHP() + max * share))))
    end
end

-- One plain outcome: gold, a share of HP, items, a fight; then its result page.
function gates.outcome(ev, o)
    if o.gold then AddGold(o.gold) end
    if o.hp then gates.hp(o.hp) end
    for id, count in pairs(o.items or {}) do
        if count > 0 then AddItem(id, count) else RemoveItem(id, -count) end
    end
    if o.fight then ev:QueueFight(o.fight) end
    coroutine.yield(ev:ShowResultText(o.result))
end

return gates
