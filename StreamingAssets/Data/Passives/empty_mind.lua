-- Magic Evade +10.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "magicevade" then
            return { flat = 10 }
        end
    end
}
