-- No hit takes more than a quarter of the bearer's max HP (at least 1).
local function cap(unit, damage)
    return math.min(damage, math.max(1, math.floor(unit:getMaxHP() * 0.25)))
end

return {
    onApply = function(self)
        self:registerHook("calculateDamageTaken")
    end,
    calculateDamageTaken = function(attacker, unit, damage, isPhysical, self)
        return cap(unit, damage)
    end,
    previewDamageTaken = function(attacker, unit, damage, isPhysical, self)
        return cap(unit, damage)
    end
}
