-- A crit by this member gives each of its other living allies a barrier of 20% of the damage.
return {
    onApply = function(self)
        self:registerHook("onCrit")
    end,
    onCrit = function(unit, target, damage, self)
        for ally in self:GetAllAlliesOf(unit) do
            if ally.isAlive and not ally:equals(unit) then ally:addBarrier(damage * 0.2, unit) end
        end
    end
}
