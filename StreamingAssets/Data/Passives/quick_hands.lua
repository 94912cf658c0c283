-- Speed +1.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "speed" then
            return { flat = 1 }
        end
    end
}
