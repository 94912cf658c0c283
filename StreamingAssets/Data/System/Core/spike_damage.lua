-- What spikes that are up (isOn) do to a party that steps onto them: every living member loses a
-- tenth of their max HP; with non-lethal field damage a member is left at 1 HP.
return function(self)
    if not self:GetObjectVar("isOn") then return end
    self:triggerDamageFx()
    local nonLethal = self:isFieldDamageNonLethal()
    for _, member in ipairs(GetParty()) do
        local hp = member:getCurrHP()
        if hp > 0 then
            local newHp = math.floor(hp - member:getFinalStat("maxhp") / 10)
            if nonLethal and newHp < 1 then newHp = 1 end
            member:setCurrHP(math.max(0, newHp))
        end
    end
end
