-- In battle, physical and magic damage dealt +35% while no living ally stands in the same row.
return {
    onCalculateStat = function(member, stat, self)
        if stat ~= "outgoingphysicaldamagepercent" and stat ~= "outgoingmagicdamagepercent" then return end
        local inBattle, id = pcall(function() return member:getUnitID() end)
        if not inBattle then return end
        for _, ally in ipairs(GetBattlePlayers()) do
            if ally:getUnitID() ~= id and ally.isAlive and ally:getRow() == member:getRow() then return end
        end
        return { flat = 0.35 }
    end
}
