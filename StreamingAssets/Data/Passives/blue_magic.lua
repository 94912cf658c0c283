-- A Spell cast by a foe, unknown to the member, is learned for the rest of the battle.
return {
    onApply = function(self)
        self:registerHook("onEnemyAction")
    end,
    onEnemyAction = function(unit, actor, action, self)
        if action:getType() ~= "spell" or unit:hasAction(action:getId()) then return end
        unit:addTemporaryAction(action:getId())
        self:logNote(unit:getName() .. " learns " .. action:getId() .. " for the battle")
    end
}
