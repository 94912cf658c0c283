-- Attack +1.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then
            return { flat = 1 }
        end
    end
}
