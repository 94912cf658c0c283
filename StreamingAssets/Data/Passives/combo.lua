-- An Attack leaves its user in Combo: the next hit deals 20% more. Any other action ends it.
return {
    onApply = function(self)
        self:registerHook("onActionExecuted")
    end,
    onActionExecuted = function(action, self)
        local caster = action:getCaster()
        if action:getId() == "attack" then
            if not caster:hasStatus("combo") then coroutine.yield(action:applyStatus("combo", caster, caster)) end
        elseif caster:hasStatus("combo") then
            caster:removeStatus("combo")
        end
    end
}
