-- A band of foes (SpawnFormation sets its formationId). Meeting the player, by either one's step,
-- starts its fight: the band leaves the room, and the room waits on that pending battle (the end
-- of the battle counts it off) before it can count as cleared.
return {
    onPlayerCollide = function(self)
        local room = self.roomIndex
        local key = "pending_battle_" .. room
        self:SetExpeditionVar("current_battle_room", room)
        self:SetExpeditionVar(key, (tonumber(self:GetExpeditionVar(key)) or 0) + 1)
        self:StartEncounter(self:GetObjectVar("formationId"))
        self:DestroySelf()
    end
}
