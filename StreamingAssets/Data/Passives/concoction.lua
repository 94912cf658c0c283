-- Consumables used by its bearer are 50% stronger.
return {
    onApply = function(self)
        self:registerHook("modifyItemPower")
    end,
    modifyItemPower = function(unit, power, self)
        return power * 1.5
    end
}
