-- Leaves every standing foe it is aimed at with 1 HP, after a wind-up.
return {
    getChargeTime = function(a) return 60 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            if t:getHP() > 1 then t:setCurrHP(1) end
        end
    end
}
