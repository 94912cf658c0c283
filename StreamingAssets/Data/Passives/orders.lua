-- Every ally in the fight has Attack +1 while this member stands.
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
    end,
    onBattleStart = function(unit, self)
        for ally in self:GetLivingAlliesOf(unit) do
            ally:addBattleStatModifier({ stat = "mhandattack", type = "flat", value = 1 })
        end
    end
}
