-- After a won battle each member under half its max HP, fallen or not, is brought up to half.
return {
    onApply = function(self)
        self:registerHook("onAfterVictory")
    end,
    onAfterVictory = function(member, self)
        local half = math.floor(member:getFinalStat("maxhp") * 0.5)
        if member:getCurrHP() < half then
            member:setCurrHP(half)
        end
    end
}
