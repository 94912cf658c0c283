-- Experience gained +10%.
return {
    onApply = function(self)
        self:registerHook("modifyXpGain")
    end,
    modifyXpGain = function(member, xp, self)
        return math.floor(xp * 1.1)
    end
}
