-- A kill notches the member's weapon for the rest of the run (core adds a weapon's notches to
-- its wielder's Attack), or, bare-handed, the member's own fists: +1 Attack each while unarmed.
local function count(value)
    return type(value) == "number" and value or 0
end

return {
    onApply = function(self)
        self:registerHook("onKill")
    end,
    onKill = function(unit, victim, overflow, self)
        local weapon = unit:getMainhand()
        if weapon then
            local key = "notches_" .. weapon:getId()
            self:SetExpeditionVar(key, count(self:GetExpeditionVar(key)) + 1)
        else
            unit:setPersistentVar("notches_fists", count(unit:getPersistentVar("notches_fists")) + 1)
        end
        self:logNote(unit:getName() .. " cuts a notch")
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "mhandattack" and not member:getMainhand() then
            local fists = count(member:getPersistentVar("notches_fists"))
            if fists > 0 then return { flat = fists } end
        end
    end
}
