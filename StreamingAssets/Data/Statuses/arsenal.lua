-- Attack +10 for each stack; stacks are kept for the whole fight.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" then
            return { flat = 10 * self:getStacks() }
        end
    end
}
