-- Every living ally, the caster too, starts an Attack at the chosen foe (or, with that foe
-- fallen, at one other foe).
return {
    getCost = function(a) return 4 end,
    onExecute = function(a)
        local target = a:getFirstTarget()
        if target == nil then return end
        for ally in a:GetLivingAlliesOf(a.caster) do
            a:StartChargingAction(ally, "attack", { target })
        end
    end
}
