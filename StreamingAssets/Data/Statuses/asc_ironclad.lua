-- A Champion trait: Armor +3 for the whole fight.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "armor" then
            return { flat = 3 }
        end
    end
}
