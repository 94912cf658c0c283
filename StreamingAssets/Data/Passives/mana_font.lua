-- Max MP +5.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "maxmp" then
            return { flat = 5 }
        end
    end
}
