-- When an ally falls, every living member of the party gains 5 turns of Protect and Shell.
return {
    onApply = function(self)
        self:registerHook("onAllyDeath")
    end,
    onAllyDeath = function(unit, dead, self)
        self:logNote(unit:getName() .. "'s Requiem")
        for ally in self:GetAllAlliesOf(unit) do
            if ally.isAlive then
                self:applyStatus("protect", ally, unit, 5)
                self:applyStatus("shell", ally, unit, 5)
            end
        end
    end
}
