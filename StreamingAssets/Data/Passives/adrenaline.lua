-- Attack +3 while HP is under half.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" and member:getHPRatio() < 0.5 then
            return { flat = 3 }
        end
    end
}
