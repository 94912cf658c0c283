-- Magic Attack +50%.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "magicattack" then
            return { percent = 0.5 }
        end
    end
}
