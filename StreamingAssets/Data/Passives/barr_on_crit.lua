-- A crit gives this member a barrier of 5.
return {
    onApply = function(self)
        self:registerHook("onCrit")
    end,
    onCrit = function(unit, target, damage, self)
        unit:addBarrier(5, unit)
    end
}
