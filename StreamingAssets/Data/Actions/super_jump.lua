-- At once, every living ally, the caster too, starts charging a Jump at the chosen foe.
return {
    getCost = function(a) return 6 end,
    onExecute = function(a)
        local target = a:getFirstTarget()
        for ally in a:GetLivingAlliesOf(a.caster) do
            a:StartChargingAction(ally, "jump", { target })
        end
    end
}
