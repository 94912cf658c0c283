-- Crit Chance +10.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "critchance" then
            return { flat = 10 }
        end
    end
}
