-- Max HP rises by the member's Max MP.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "maxhp" then
            return { flat = member:getFinalStat("maxmp") }
        end
    end
}
