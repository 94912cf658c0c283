-- The member's Self abilities (not the basic commands) can be aimed at any ally; a Self Spell
-- with Big Picture can take the whole side.
local commands = { attack = true, defend = true, row = true, pass_turn = true, stall = true }

return {
    onApply = function(self)
        self:registerHook("modifyTargeting")
    end,
    modifyTargeting = function(caster, action, owner)
        if not owner:equals(caster) or action:getBaseTargeting() ~= "Self" or commands[action:getId()] then return nil end
        if action:getType() == "spell" and owner:hasPassive("big_picture") then return "OptionalAlly" end
        return "Ally"
    end
}
