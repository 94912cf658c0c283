-- Max MP +4.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "maxmp" then
            return { flat = 4 }
        end
    end
}
