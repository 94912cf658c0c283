-- Chance on Hit +10.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "chanceonhit" then
            return { flat = 10 }
        end
    end
}
