-- Asleep: each of its bearer's turns is skipped, and one turn of it wears off with each.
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
