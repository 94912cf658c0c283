-- What a killing blow deals past the foe's last HP becomes a barrier on this member.
return {
    onApply = function(self)
        self:registerHook("onKill")
    end,
    onKill = function(unit, target, overflow, self)
        if overflow and overflow > 0 then unit:addBarrier(overflow, unit) end
    end
}
