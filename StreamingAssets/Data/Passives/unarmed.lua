-- With empty hands, Arms + Level.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "arms" and member:getMainhand() == nil and member:getOffhand() == nil then
            return { flat = member:getLevel() }
        end
    end
}
