-- Magic damage dealt +5%.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "outgoingmagicdamagepercent" then
            return { flat = 0.05 }
        end
    end
}
