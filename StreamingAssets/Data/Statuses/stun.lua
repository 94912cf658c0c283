-- Landing, it cuts off whatever its bearer was charging. Each of its bearer's turns is then
-- skipped, and one turn of it wears off with each. Repeated stuns are shortened by diminishing
-- returns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onShouldSkipInput")
        if applied:getId() == self:getId() then
            self:interrupt(applier or unit, { unit }, { "all" })
        end
    end,
    onShouldSkipInput = function(unit, self)
        self:decrement()
        return true
    end
}
