-- Accuracy +5.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "physicalaccuracy" then
            return { flat = 5 }
        end
    end
}
