-- Magic damage taken halved while Defending (only a battle unit Defends).
return {
    onCalculateStat = function(member, stat, self)
        if stat ~= "incomingmagicdamagepercent" then return end
        local ok, defending = pcall(function() return member:isDefending() end)
        if ok and defending then
            return { flat = -0.5 }
        end
    end
}
