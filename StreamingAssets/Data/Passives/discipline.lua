-- Armor +2.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "armor" then
            return { flat = 2 }
        end
    end
}
