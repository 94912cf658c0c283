-- Crit Chance +5.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "critchance" then
            return { flat = 5 }
        end
    end
}
