-- Raises a Barrier into the first gap of the wall (front row first). With no Barrier
-- left standing the wall is gone and the caster loses Reforge.
local spots = { {0, 0}, {0, 1}, {1, 0}, {1, 1} }

return {
    getChargeTime = function(a) return 60 end,
    onExecute = function(a)
        local standing = false
        for u in a:GetLivingAlliesOf(a.caster) do
            if u:hasTag("rift_ward") then standing = true end
        end
        if not standing then
            a.caster:removeStatus("rift_reforge")
            return
        end
        for _, spot in ipairs(spots) do
            if a:isEnemySlotEmpty(spot[1], spot[2]) then
                a:spawnEnemyImmediate("necrophobe_ward", spot[1], spot[2])
                return
            end
        end
    end
}
