-- Halves the EXP and JP a battle pays.
return {
    onApply = function(self)
        self:registerHook("modifyXpGain")
        self:registerHook("modifyJpGain")
    end,
    modifyXpGain = function(member, xp, self) return math.floor(xp / 2) end,
    modifyJpGain = function(member, jp, self) return math.floor(jp / 2) end
}
