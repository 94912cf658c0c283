-- Attack +4, Armor -2.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then return { flat = 4 } end
        if stat == "armor" then return { flat = -2 } end
    end
}
