-- What a heal would put past full HP becomes a barrier on the healed ally.
return {
    onApply = function(self)
        self:registerHook("onGiveHeal")
    end,
    onGiveHeal = function(healer, healed, amount, overheal, self)
        if overheal and overheal > 0 then healed:addBarrier(overheal, healer) end
    end
}
