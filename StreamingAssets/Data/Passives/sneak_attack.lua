-- Crit Strength +0.25.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "critstrength" then
            return { flat = 0.25 }
        end
    end
}
