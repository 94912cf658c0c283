-- Paying HP for an ability adds a stack: +1 Arms until the battle ends.
return {
    onApply = function(self)
        self:registerHook("onSpendResource")
    end,
    onSpendResource = function(unit, action, kind, amount, self)
        if kind == "hp" and amount > 0 then
            unit:addBattleStatModifier({ stat = "arms", type = "flat", value = 1, source = "vengeance" })
        end
        return amount
    end
}
