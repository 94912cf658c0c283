-- Magic damage dealt +10%.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "outgoingmagicdamagepercent" then
            return { flat = 0.1 }
        end
    end
}
