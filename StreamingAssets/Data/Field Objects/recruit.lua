-- Someone who would join the party (their job is the object's jobId; the floor draws one when it
-- is left out). Talked to, they show what they would bring in the recruit menu: taken, they join
-- the party and leave the room, and the room's other recruits with them; declined, they stay.
return {
    onInteract = function(self)
        if coroutine.yield(self:ShowRecruitMenu()) then
            self:FinalizeRecruitPreview()
        end
    end
}
