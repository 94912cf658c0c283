-- Attack +3, Max HP -5.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then return { flat = 3 } end
        if stat == "maxhp" then return { flat = -5 } end
    end
}
