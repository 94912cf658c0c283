-- A job sigil: five more max HP.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "maxhp" then
            return { flat = 5 }
        end
    end
}
