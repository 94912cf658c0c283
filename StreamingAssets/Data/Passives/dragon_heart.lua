-- Max HP +10.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "maxhp" then
            return { flat = 10 }
        end
    end
}
