-- Steps toward the player: one step a turn, along the axis with the longer way to go first, the
-- other axis when that cell is shut (a wall, a blocking object, spikes that are up); it stays put
-- when both are shut.
local function sign(n)
    if n > 0 then return 1 elseif n < 0 then return -1 end
    return 0
end

return {
    GetNextCell = function(self, obj, px, py)
        local dx, dy = px - obj.x, py - obj.y
        local steps = { { obj.x + sign(dx), obj.y }, { obj.x, obj.y + sign(dy) } }
        if math.abs(dy) > math.abs(dx) then steps = { steps[2], steps[1] } end
        for _, cell in ipairs(steps) do
            if (cell[1] ~= obj.x or cell[2] ~= obj.y) and self:IsCellWalkable(cell[1], cell[2], obj) then
                return cell[1], cell[2]
            end
        end
        return obj.x, obj.y
    end
}
