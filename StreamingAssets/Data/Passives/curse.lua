-- Max MP +2.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "maxmp" then
            return { flat = 2 }
        end
    end
}
