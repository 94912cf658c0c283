-- Max HP +5.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "maxhp" then
            return { flat = 5 }
        end
    end
}
