-- The game's rules: stats, hits, damage and the level curves.
local core = {}

-- The weapon in hand adds its power to its wielder's Attack, and each kill notched on it
-- (Notches) 1 more.
local function weaponAttack(u)
    local weapon = u:getMainhand()
    if not weapon then return 0 end
    local n = u:GetExpeditionVar("notches_" .. weapon:getId())
    return weapon.weaponPower + (type(n) == "number" and n or 0)
end

-- An enemy's stats are the numbers in its file. A party member's core stats are its own,
-- and its derived stats are worked out from them.
function core.evaluateStat(u, stat)
    if u.isEnemy then
        return u:getDerivedStat(stat)
    end
    if IsCoreStat(stat) then
        return u:getBaseStat(stat)
    end
    if stat == "maxhp" then
        return 8 + 20 * u:getBaseStat("heart") + 3 * (u:getLevel() - 1)
    elseif stat == "maxmp" then
        return 5 * u:getBaseStat("lungs")
    elseif stat == "mhandattack" then
        return 3 * u:getBaseStat("arms") + weaponAttack(u)
    elseif stat == "magicattack" then
        return u:getBaseStat("brains")
    elseif stat == "armor" then
        return 4 * math.max(0, u:getBaseStat("bones") - 5)
    elseif stat == "physicalevade" then
        return u:getBaseStat("feet")
    elseif stat == "speed" or stat == "skillchargespeed" or stat == "spellchargespeed" then
        return 10
    elseif stat == "critchance" then
        return 5
    elseif stat == "critstrength" then
        return 1.5
    elseif stat == "physicalaccuracy" then
        return 100
    elseif stat:find("damagepercent$") then
        return 1
    end
    return 0
end

-- A strike lands when the attacker's accuracy holds and the target doesn't evade; both are
-- percents, rolled as pseudo chances so the odds even out over a fight.
function core.checkPhysicalHit(attacker, target)
    if not rng:pseudoHit("accuracy", attacker:getFinalStat("physicalaccuracy") / 100, attacker) then
        return false
    end
    return not rng:pseudoHit("evade", target:getFinalStat("physicalevade") / 100, target)
end

-- A spell lands unless the target evades it; magicevade is a percent.
function core.checkMagicHit(attacker, target)
    return not rng:pseudoHit("magicevade", target:getFinalStat("magicevade") / 100, target)
end

-- critchance is a percent.
function core.checkCrit(attacker, target)
    return rng:pseudoCrit(attacker:getFinalStat("critchance") / 100, attacker)
end

-- Armor takes its value off every physical hit; defending halves what is left, and so
-- does standing in the back row.
function core.calculatePhysicalDamageTaken(ctx, damage, target, ignoreDefense, ignoreRow)
    if not ignoreDefense then
        damage = damage - target:getFinalStat("armor")
    end
    if target:isDefending() then
        damage = damage / 2
    end
    if not ignoreRow and target:inBackRow() then
        damage = damage / 2
    end
    return damage
end

-- A magic hit is scaled by the target's Magic Damage Taken, less its resistance.
function core.calculateMagicDamageTaken(ctx, damage, target, ignoreDefense, ignoreRow)
    damage = damage * target:getFinalStat("incomingmagicdamagepercent")
    if not ignoreDefense then
        damage = damage - target:getFinalStat("resistance")
    end
    return damage
end

-- Level 1 starts at 0, then each level costs 20 more than the one before: 0, 20, 60, 120, ...
local function pointsForLevel(level)
    return 10 * level * (level - 1)
end

local function levelForPoints(points)
    local level = 1
    while pointsForLevel(level + 1) <= points do
        level = level + 1
    end
    return level
end

function core.getExpForLevel(m, level) return pointsForLevel(level) end
function core.getExpForNextLevel(m, level) return pointsForLevel(level + 1) - pointsForLevel(level) end
function core.getLvlForExp(m, exp) return levelForPoints(exp) end
-- Job levels: each of the first four costs 7 JP more than the one before (0, 14, 35, 63, 98),
-- then 200 at level 6 and double for each level after. With job mastery on, level 6 (the
-- mastery level) takes 213 and is the last: the levels past it can't be reached.
local function jpForLevel(level)
    if level <= 5 then
        return 7 * (level - 1) * (level + 2) / 2
    end
    if JobMasteryEnabled() then
        -- No total of JP reaches past the mastery level.
        if level > JobMasteryLevel() then return 2 ^ 31 - 1 end
        return 213
    end
    return 200 * 2 ^ (level - 6)
end

function core.getJpForLevel(m, level) return jpForLevel(level) end
function core.getJpForNextLevel(m, level)
    if JobMasteryEnabled() and level >= JobMasteryLevel() then
        return 0
    end
    return jpForLevel(level + 1) - jpForLevel(level)
end
function core.getJlvlForJp(m, jp)
    local level = 1
    while core.getJpForNextLevel(m, level) > 0 and jpForLevel(level + 1) <= jp do
        level = level + 1
    end
    return level
end

-- Every member in the fight gets the whole reward.
local function everyoneGets(total, party)
    local shares = {}
    for i, member in ipairs(party) do
        shares[i] = { member, total }
    end
    return shares
end

core.distributeExp = everyoneGets
core.distributeJp = everyoneGets

-- A level-up gives one point to put into a core stat.
function core.onLevelUp(m, level)
    m:addUnspentStatPoints(1)
end

return core
