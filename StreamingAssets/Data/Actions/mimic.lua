-- Stands in for the last action an ally took (passing a turn isn't one, nor the Offhand Attack
-- that follows a Dual Wielder's Attack); the copy costs nothing.
return {
    resolveAction = function(a)
        local history = a:getActionHistory()
        for i = #history, 1, -1 do
            local entry = history[i]
            if entry.ally and entry.type ~= "consumable" and entry.id ~= "pass_turn" and entry.id ~= "ohandattack" then return entry end
        end
    end,
    -- With nothing to copy (the menu greys it out then, a simulation's random pick may not), the turn simply ends.
    onExecute = function(a) end
}
