-- Evade +5.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "physicalevade" then
            return { flat = 5 }
        end
    end
}
