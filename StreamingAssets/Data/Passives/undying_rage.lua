-- Attack +2.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then
            return { flat = 2 }
        end
    end
}
