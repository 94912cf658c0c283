-- Magic Evade +5.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "magicevade" then
            return { flat = 5 }
        end
    end
}
