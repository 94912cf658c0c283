-- Magic +1 on each ally it is aimed at, for the rest of the fight.
return {
    getChargeTime = function(a) return 60 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            coroutine.yield(t:addBattleStatModifierBlocking({ stat = "magicattack", type = "flat", value = 1, showText = true }))
        end
    end
}
