-- At the end of the member's turn, every living ally (the member too) is healed a quarter,
-- floored, of the HP it lost since the member's last turn end; the HP is then noted again.
return {
    onApply = function(self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        local was = self:GetPassiveBattleVar("hp")
        local now = {}
        local noted = false
        for ally in self:GetAllAlliesOf(unit) do
            local key = tostring(ally:getUnitID())
            if ally.isAlive and type(was) == "table" and was[key] then
                local mend = math.floor((was[key] - ally:getHP()) / 4)
                if mend > 0 then
                    if not noted then
                        self:logNote(unit:getName() .. "'s Undo")
                        noted = true
                    end
                    coroutine.yield(self:heal(mend, unit, { ally }))
                end
            end
            now[key] = ally.isAlive and ally:getHP() or 0
        end
        self:SetPassiveBattleVar("hp", now)
    end
}
