-- Defense +2.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "defense" then
            return { flat = 2 }
        end
    end
}
