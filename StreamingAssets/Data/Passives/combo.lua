-- Hits 20% harder when the unit's last action was an Attack.
return {
    onApply = function(self)
        self:registerHook("modifyPower")
    end,
    modifyPower = function(unit, power, self)
        local last = unit:getLastActionRecord()
        if last and last.id == "attack" then return power * 1.2 end
        return power
    end
}
