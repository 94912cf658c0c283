-- At the end of the member's turn N, every living foe loses N% of its max HP.
return {
    onApply = function(self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        local n = unit:getTurnNumber()
        if n < 1 then return end
        self:logNote("Time's Toll: turn " .. n)
        for foe in self:GetLivingEnemiesOf(unit) do
            local damage = math.floor(foe:getMaxHP() * n / 100)
            if damage > 0 then
                coroutine.yield(self:hitAttempt(damage, { hittype = "true", undodgeable = true }, unit, { foe }, true))
            end
        end
    end
}
