-- Physical damage dealt +30% while HP is full.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "outgoingphysicaldamagepercent" and member:getHPRatio() >= 1 then
            return { flat = 0.3 }
        end
    end
}
