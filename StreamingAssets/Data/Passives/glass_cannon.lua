-- Attack +4, Defense -2.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then return { flat = 4 } end
        if stat == "defense" then return { flat = -2 } end
    end
}
