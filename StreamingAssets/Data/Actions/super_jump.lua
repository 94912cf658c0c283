-- Every ally in the fight starts charging a Jump.
return {
    onExecute = function(a)
        for t in a:GetLivingAlliesOf(a.caster) do
            a:StartChargingAction(t, "jump", { a:GetRandomEnemyOf(t) })
        end
    end
}
