-- After a long wind-up, heals every ally it is aimed at for 5 HP.
return {
    getChargeTime = function(a) return 300 end,
    onExecute = function(a)
        a:heal(5, a.caster, a:getChosenTargets())
    end
}
