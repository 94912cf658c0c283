-- Up and down in turn every interval steps the player takes (frame 1 up, frame 0 down). While up (isOn),
-- a step onto them costs every living party member a tenth of their max HP (spike_damage). Foes walk
-- around them while they are up.
return {
    onObjectLoad = function(self)
        self:SetSpriteFrame(self:GetObjectVar("isOn") and 1 or 0)
    end,
    onStep = function(self, stepCount)
        local steps = (self:GetObjectVar("steps") or 0) + 1
        self:SetObjectVar("steps", steps)
        if steps % self:GetObjectVar("interval") == 0 then
            local on = not self:GetObjectVar("isOn")
            self:SetObjectVar("isOn", on)
            self:SetSpriteFrame(on and 1 or 0)
        end
    end,
    onPlayerCollide = require("spike_damage")
}
