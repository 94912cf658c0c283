-- Every ally in the fight starts charging a Jump.
return {
    onExecute = function(a)
        for _, t in ipairs(a:GetLivingAlliesOf(a.caster)) do
            a:StartChargingAction(t, "jump", { a:GetRandomEnemyOf(t) })
        end
    end
}
