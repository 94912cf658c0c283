-- Attack and Armor +1.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" or stat == "armor" then
            return { flat = 1 }
        end
    end
}
