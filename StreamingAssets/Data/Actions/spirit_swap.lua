-- Trades HP with one other unit, each side kept to its own max HP; barriers stay. Bosses, elites
-- and the wards of a boss can't be aimed at, and a cast at one of them (or at the caster) does nothing.
local function swappable(a, t)
    if t == nil or a.caster == nil or t:equals(a.caster) then return false end
    if not t.isEnemy then return true end
    if t:hasTag("boss") or t:hasTag("elite") then return false end
    if t:hasTag("rift_ward") then
        for e in a:GetAllEnemies() do
            if e:hasTag("boss") then return false end
        end
    end
    return true
end

return {
    getCost = function(a) return 4 end,
    getChargeTime = function(a) return 75 end,
    canTarget = function(a, t) return swappable(a, t) end,
    getDescription = function(a)
        local text = "Trades HP with another unit, each kept to its own max. Bosses, elites and a boss's parts are out of reach."
        local t = a:getFirstTarget()
        if a.caster ~= nil and swappable(a, t) then
            local mine = math.min(t:getHP(), a.caster:getMaxHP())
            local theirs = math.min(a.caster:getHP(), t:getMaxHP())
            text = text .. " You: " .. math.floor(mine) .. " HP. Target: " .. math.floor(theirs) .. " HP."
        end
        return text
    end,
    onExecute = function(a)
        local t = a:getFirstTarget()
        if not swappable(a, t) or not t.isAlive then return end
        local mine = math.min(t:getHP(), a.caster:getMaxHP())
        local theirs = math.min(a.caster:getHP(), t:getMaxHP())
        a.caster:setCurrHP(mine)
        t:setCurrHP(theirs)
    end
}
