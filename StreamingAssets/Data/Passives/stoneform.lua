-- Halves the magic damage this member takes: Magic Damage Taken x0.5.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "incomingmagicdamagepercent" then
            return { multiplier = 0.5 }
        end
    end
}
