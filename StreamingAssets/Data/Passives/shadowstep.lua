-- Physical evade +15 while in the back row.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "physicalevade" and member:getRow() >= 1 then
            return { flat = 15 }
        end
    end
}
