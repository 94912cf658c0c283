-- As its bearer's turn ends, each living ally in its row (the bearer too) recovers 10% of max HP.
return {
    onApply = function(self)
        self:registerHook("onTurnEnd")
    end,
    onTurnEnd = function(unit, self)
        for ally in self:GetLivingAlliesOf(unit) do
            if ally:getRow() == unit:getRow() then ally:heal(math.floor(ally:getMaxHP() * 0.1)) end
        end
    end
}
