-- Max HP + the bonus this passive keeps in its persistent vars.
return {
    onCalculateStat = function(member, stat, self)
        if stat == "maxhp" then
            local bonus = self:GetPassivePersistentVar("dark_growth_bonus")
            if type(bonus) == "number" then return { flat = bonus } end
        end
    end
}
