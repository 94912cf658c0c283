-- Lingering Wounds of the Ascension layers: max HP -25% until a rest site closes the wound.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "maxhp" then
            return { percent = -0.25 }
        end
    end
}
