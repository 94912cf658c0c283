-- On load, turns into a band of foes on its own cell and leaves: one pick of its formations
-- ({fieldObjectId = formation id, exp, jp}), or with none listed a foe of the current floor,
-- an elite when elite is set. The band moves by the spawner's fieldMovement.
return {
    onObjectLoad = function(self)
        local formations = self:GetObjectVar("formations")
        local pick
        if type(formations) == "table" and #formations > 0 then
            local f = formations[rng:nextInt(1, #formations + 1)]
            pick = { formationId = f.fieldObjectId, exp = f.exp, jp = f.jp }
        elseif self:GetObjectVar("elite") then
            pick = GetRandomEliteFormationForFloor(GetCurrentFloorNumber())
        else
            pick = GetRandomFormationForFloor(GetCurrentFloorNumber())
        end
        self:DestroySelf()
        self:SpawnFormation(pick.formationId, self.x, self.y, self:GetObjectVar("fieldSprite") or "",
            self:GetObjectVar("fieldMovement") or "", pick.exp, pick.jp)
    end
}
