-- Each Attack leaves its targets with Expose Armor (3).
return {
    onApply = function(self)
        self:registerHook("onActionExecuted")
    end,
    onActionExecuted = function(action, self)
        if action:getId() ~= "attack" then return end
        for target in action:getChosenTargets() do
            if target.isAlive then
                coroutine.yield(action:applyStatus("expose_armor", target, action:getCaster(), 3))
            end
        end
    end
}
