-- Evade +20 for the whole duel.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "physicalevade" then
            return { flat = 20 }
        end
    end
}
