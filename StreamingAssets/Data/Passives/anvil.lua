-- Defense +1.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "defense" then
            return { flat = 1 }
        end
    end
}
