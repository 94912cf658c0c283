-- Attack and Defense +1.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" or stat == "defense" then
            return { flat = 1 }
        end
    end
}
