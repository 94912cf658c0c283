-- Physical and magic damage taken -50%; the core sheds it when its last part falls.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "incomingphysicaldamagepercent" or stat == "incomingmagicdamagepercent" then
            return { flat = -0.5 }
        end
    end
}
