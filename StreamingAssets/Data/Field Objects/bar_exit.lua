-- The bar's door. Stepping onto it leads on to the next floor.
return {
    onPlayerCollide = function(self)
        self:EnterProceduralField(GetNextFloorRoomCount())
    end
}
