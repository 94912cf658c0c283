-- Physical and magic damage dealt +40%.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "outgoingphysicaldamagepercent" or stat == "outgoingmagicdamagepercent" then
            return { flat = 0.4 }
        end
    end
}
