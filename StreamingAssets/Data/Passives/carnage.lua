-- Crit Strength +0.5.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "critstrength" then
            return { flat = 0.5 }
        end
    end
}
