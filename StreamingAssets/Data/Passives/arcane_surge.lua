-- Magic damage dealt +20%.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "outgoingmagicdamagepercent" then
            return { flat = 0.2 }
        end
    end
}
