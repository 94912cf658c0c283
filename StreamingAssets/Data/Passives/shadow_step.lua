-- Speed +2.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "speed" then
            return { flat = 2 }
        end
    end
}
