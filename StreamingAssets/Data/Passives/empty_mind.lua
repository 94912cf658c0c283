-- Damage dealt, physical and magic, +10% for each of the holder's passives switched off.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "outgoingphysicaldamagepercent" or stat == "outgoingmagicdamagepercent" then
            return { flat = 0.1 * member:getSwitchedOffPassiveCount() }
        end
    end
}
