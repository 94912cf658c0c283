-- Heals one ally for 10 HP, in battle or from the party menu's Items page. A holder of Living off
-- the Land who drinks one raises its lowest base stat by 1 (ties go to the first in this order).
local Stats = { "arms", "bones", "brains", "feet", "heart", "lungs" }

local function livingOffTheLand(m)
    if not m:hasPassive("living_off_the_land") then return end
    local lowest = Stats[1]
    for _, stat in ipairs(Stats) do
        if m:getBaseStat(stat) < m:getBaseStat(lowest) then lowest = stat end
    end
    m:addBaseStat(lowest, 1)
end

return {
    battleEffect = function(a)
        a:healItem(10, a.caster, a:getChosenTargets())
        for t in a:getChosenTargets() do
            if not t.isEnemy then livingOffTheLand(t:getMember()) end
        end
    end,
    fieldEffect = function(ctx)
        local m = ctx:getFirstTarget()
        m:setCurrHP(math.min(m:getCurrHP() + 10, m:getFinalStat("maxhp")))
        livingOffTheLand(m)
    end
}
