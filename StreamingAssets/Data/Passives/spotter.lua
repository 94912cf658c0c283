-- Accuracy +10.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "physicalaccuracy" then
            return { flat = 10 }
        end
    end
}
