-- Max MP +3.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "maxmp" then
            return { flat = 3 }
        end
    end
}
