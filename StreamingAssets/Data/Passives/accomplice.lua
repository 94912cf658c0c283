-- A crit by the member or one of its allies gives the member 25 readiness.
local function gain(unit, self)
    unit:setRP(unit:getRP() + 25)
    self:logNote(unit:getName() .. " gains 25 readiness")
end

return {
    onApply = function(self)
        self:registerHook("onCrit")
        self:registerHook("onAllyCrit")
    end,
    onCrit = function(unit, target, damage, self)
        gain(unit, self)
    end,
    onAllyCrit = function(unit, critter, target, damage, self)
        gain(unit, self)
    end
}
