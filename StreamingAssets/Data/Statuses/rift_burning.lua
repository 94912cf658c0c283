-- Rift fire on a burning elite's foes: Attack +25%.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then
            return { multiplier = 1.25 }
        end
    end
}
