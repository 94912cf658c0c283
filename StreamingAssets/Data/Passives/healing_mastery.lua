-- Heals 25% more.
return {
    onApply = function(self)
        self:registerHook("modifyHealing")
    end,
    modifyHealing = function(unit, amount, self)
        return amount * 1.25
    end
}
