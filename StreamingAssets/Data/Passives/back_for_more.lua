-- The first revive of the member in each battle adds 1 to its base Arms, to keep.
return {
    onApply = function(self)
        self:registerHook("onRevived")
    end,
    onRevived = function(unit, self)
        if self:GetPassiveBattleVar("used") then return end
        self:SetPassiveBattleVar("used", true)
        unit:addBaseStat("arms", 1)
        self:logNote(unit:getName() .. " comes back for more: Arms +1")
    end
}
