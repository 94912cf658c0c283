-- A rest site. Arriving closes the wounds of the fallen. Resting restores a share of the party's
-- HP and MP (on Hard Ground, HP or MP); where the inn's jobs are open, jobs can be changed; while
-- the Rift's shards are offered, meditating takes the Water Shard in place of a rest. Leaving
-- without a rest (moving on or meditating) strengthens the Asceticism holders.
local Shard = "crystal_water"

local function restore(ev, hpShare, mpShare)
    for _, member in ipairs(GetParty()) do
        local maxHp, maxMp = member:getFinalStat("maxhp"), member:getFinalStat("maxmp")
        member:setCurrHP(math.floor(math.min(maxHp, member:getCurrHP() + maxHp * hpShare)))
        member:setCurrMP(math.floor(math.min(maxMp, member:getCurrMP() + maxMp * mpShare)))
    end
    coroutine.yield(ev:ShowResultText("The party rests by the fire."))
end

-- Asceticism: leaving without a rest raises each holder's base Arms and Feet by 1.
local function abstain(ev)
    local names = {}
    for _, member in ipairs(GetParty()) do
        if member:hasPassive("asceticism") then
            member:addBaseStat("arms", 1)
            member:addBaseStat("feet", 1)
            table.insert(names, member:getName())
        end
    end
    if #names > 0 then
        coroutine.yield(ev:ShowResultText("Asceticism: " .. table.concat(names, ", ") .. " +1 Arms and +1 Feet."))
    end
end

local function shardOffered()
    return RiftKnown() and not HasKeyItem(Shard)
end

return {
    getText = function(ev)
        local text = "A quiet inn by the road, with a fire and a few beds."
        if HealWounds() > 0 then
            text = text .. " Your wounds close."
        end
        if shardOffered() and ShardLastChance(Shard) then
            text = text .. " LAST CHANCE! The Water Shard won't be offered again."
        end
        return text
    end,

    getOptions = function(ev)
        local share = AscensionRestPercent(0.25)
        local shown = math.floor(share * 100 + 0.5)
        local options = {}
        if AscensionHas("hard_ground") then
            table.insert(options, { text = "Rest for HP (+" .. shown .. "%)", onChoose = function(ev) restore(ev, share, 0) end })
            table.insert(options, { text = "Rest for MP (+" .. shown .. "%)", onChoose = function(ev) restore(ev, 0, share) end })
        else
            table.insert(options, { text = "Rest here (+" .. shown .. "% HP and MP)", onChoose = function(ev) restore(ev, share, share) end })
        end
        table.insert(options, { text = "Change jobs", condition = function(ev) return InnJobsOpen() end,
            onChoose = function(ev) coroutine.yield(ev:OpenJobSwitch()) end })
        if shardOffered() then
            local last = ShardLastChance(Shard)
            table.insert(options, {
                text = last and "Meditate (take the Water Shard, last chance!)" or "Meditate (take the Water Shard)",
                item = "keyitem:" .. Shard, highlight = last, selected = last,
                onChoose = function(ev)
                    TakeShard(Shard)
                    coroutine.yield(ev:ShowResultText("In the stillness, the Water Shard settles into your hands."))
                    abstain(ev)
                end })
        end
        table.insert(options, { text = "Continue on without resting", onChoose = abstain })
        return options
    end
}
