-- A Champion trait: magic damage taken -40% for the whole fight.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "incomingmagicdamagepercent" then
            return { flat = -0.4 }
        end
    end
}
