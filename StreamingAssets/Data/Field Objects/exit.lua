-- A way on. Stepping onto it leaves the room for what its data `leadsTo` names:
--   "recruit_map": the recruit rooms, once a floor, while fewer than three have been visited (past
--                  that the floors' rules no longer send the party there); from the recruit rooms
--                  themselves, still on the floor they were reached from, the next floor;
--   "bar":         the bar, whose bar_exit leads on;
--   anything else: the next floor.
local MaxRecruitRoomVisits = 3

return {
    onPlayerCollide = function(self)
        local leadsTo = self:GetObjectVar("leadsTo")
        local floor = GetCurrentFloorNumber()
        if leadsTo == "bar" then
            self:EnterGeneratedBar()
        elseif leadsTo == "recruit_map" and self:GetExpeditionVar("recruit_map_floor") ~= floor
                and (self:GetExpeditionVar("recruit_room_visits") or 0) < MaxRecruitRoomVisits then
            self:SetExpeditionVar("recruit_map_floor", floor)
            self:EnterRecruitMap()
        else
            self:EnterProceduralField(GetNextFloorRoomCount())
        end
    end
}
