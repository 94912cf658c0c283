-- Damage estimates for the actions' target tooltips: "Damage: N", the number a link of its
-- damage type. With Advanced Tooltips on, the link carries the steps that give the number.
local estimates = {}

local function num(x)
    return string.format("%g", math.floor(x * 100 + 0.5) / 100)
end

local function show(kind, title, steps, damage, hits)
    if hits and hits > 1 then damage = hits .. " x " .. damage end
    local tag = ""
    if AdvancedTooltips() then
        steps[#steps + 1] = "= " .. damage
        local id = RecordDamageBreakdown(title, table.concat(steps, "\n"))
        if id > 0 then tag = "#" .. id end
    end
    return "Damage: <link=\"dmg_" .. kind .. tag .. "\">" .. damage .. "</link>"
end

-- The power before the target: scale x the stat, then what the caster's passives make of it.
local function power(a, steps, scale, stat, statText, hitType)
    local base = a:getCaster():getFinalStat(stat)
    steps[#steps + 1] = statText .. ": " .. num(base)
    local p = scale * base
    if scale ~= 1 then steps[#steps + 1] = "x " .. num(scale) .. " = " .. num(p) end
    local modified = a:getTooltipModifiedPower(p, hitType)
    if math.abs(modified - p) > 0.001 then
        steps[#steps + 1] = "x " .. num(p > 0 and modified / p or 1) .. ": the caster's passives = " .. num(modified)
    end
    return modified
end

local function hooks(a, t, steps, damage, physical)
    damage = math.max(1, math.floor(damage))
    local hooked = a:previewDamageHooks(t, damage, physical)
    if hooked ~= damage then steps[#steps + 1] = "then " .. hooked .. ": effects on the hit" end
    return hooked
end

-- A physical hit at scale x Attack: less the target's Armor, halved when it defends and
-- again when it stands in the back row. A move that strikes several times shows "hits x N".
function estimates.physical(a, scale, hits)
    local steps = {}
    local damage = power(a, steps, scale, "mhandattack", "Attack (3 x Arms)", "physical")
    local t = a:getFirstTarget()
    if t then
        local name = t:getName()
        steps[#steps + 1] = "Against " .. name .. ":"
        damage = damage - t:getFinalStat("armor")
        steps[#steps + 1] = "- " .. num(t:getFinalStat("armor")) .. ": " .. name .. "'s Armor"
        if t:isDefending() then
            damage = damage / 2
            steps[#steps + 1] = "/ 2: " .. name .. " is Defending"
        end
        if t:inBackRow() then
            damage = damage / 2
            steps[#steps + 1] = "/ 2: " .. name .. " is in the back row"
        end
        damage = hooks(a, t, steps, damage, true)
    end
    return show("physical", "Physical damage", steps, math.max(1, math.floor(damage)), hits)
end

-- A magic hit at scale x Magic Attack: times the target's Magic Damage Taken, less its
-- Resistance.
function estimates.magic(a, scale)
    local steps = {}
    local damage = power(a, steps, scale, "magicattack", "Magic Attack (Brains)", "magic")
    local t = a:getFirstTarget()
    if t then
        local name = t:getName()
        steps[#steps + 1] = "Against " .. name .. ":"
        local taken = t:getFinalStat("incomingmagicdamagepercent")
        if taken ~= 1 then
            damage = damage * taken
            steps[#steps + 1] = "x " .. num(taken) .. ": " .. name .. "'s Magic Damage Taken"
        end
        damage = damage - t:getFinalStat("resistance")
        steps[#steps + 1] = "- " .. num(t:getFinalStat("resistance")) .. ": " .. name .. "'s Resistance"
        damage = hooks(a, t, steps, damage, false)
    end
    return show("magic", "Magic damage", steps, math.max(1, math.floor(damage)))
end

return estimates
