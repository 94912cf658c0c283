-- Attack +25% on the parts that outlive a fallen part.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then
            return { percent = 0.25 }
        end
    end
}
