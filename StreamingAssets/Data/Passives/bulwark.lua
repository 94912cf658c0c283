-- Defending tops its bearer's barrier up to 15% of max HP; it never stacks past that.
return {
    onApply = function(self)
        self:registerHook("onDefend")
    end,
    onDefend = function(unit, isDefending, self)
        if isDefending then
            unit:setBarrier(math.max(unit:getBarrier(), math.floor(unit:getMaxHP() * 0.15)))
        end
    end
}
