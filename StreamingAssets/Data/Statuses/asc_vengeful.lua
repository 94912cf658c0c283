-- A Champion trait: Attack +25% for the whole fight.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then
            return { percent = 0.25 }
        end
    end
}
