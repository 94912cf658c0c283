-- Doubles every barrier this member gives.
return {
    onApply = function(self)
        self:registerHook("modifyBarrierGiven")
    end,
    modifyBarrierGiven = function(unit, target, amount, self)
        return amount * 2
    end
}
