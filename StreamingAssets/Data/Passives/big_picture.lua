-- The member's single-target Spells may take a whole side: one foe becomes optionally every
-- foe, one ally optionally every ally (with Proxy, a Self Spell too).
return {
    onApply = function(self)
        self:registerHook("modifyTargeting")
    end,
    modifyTargeting = function(caster, action, owner)
        if not owner:equals(caster) or action:getType() ~= "spell" then return nil end
        local base = action:getBaseTargeting()
        if base == "Enemy" then return "OptionalEnemy" end
        if base == "Ally" or (base == "Self" and owner:hasPassive("proxy")) then return "OptionalAlly" end
        return nil
    end
}
