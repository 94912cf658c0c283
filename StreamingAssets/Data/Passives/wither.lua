-- Crit Chance +3.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "critchance" then
            return { flat = 3 }
        end
    end
}
