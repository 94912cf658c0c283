-- A display-only marker: its text gives the bearer's Chance on Hit and every effect a hit can set
-- off, copies counted, in the order the hit rolls them.
return {
    getDescription = function(status)
        local unit = status:getTarget()
        local counts, order, parts = {}, {}, {}
        for _, id in ipairs(unit:getChanceOnHitActionIds()) do
            if counts[id] == nil then
                counts[id] = 0
                table.insert(order, id)
            end
            counts[id] = counts[id] + 1
        end
        for _, id in ipairs(order) do
            local name = GetSigilDisplayName(id)
            if counts[id] > 1 then name = name .. " x" .. counts[id] end
            table.insert(parts, name)
        end
        return "Chance on Hit: " .. math.floor(unit:getFinalStat("chanceonhit") + 0.5)
            .. "%. Each rolls separately on a hit: " .. table.concat(parts, ", ") .. "."
    end
}
