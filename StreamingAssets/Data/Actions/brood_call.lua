-- Calls a Lab Rat into the first empty spot of the front row, then the back row.
return {
    getChargeTime = function(a) return 60 end,
    onExecute = function(a)
        for row = 0, 1 do
            for column = 0, 2 do
                if a:isEnemySlotEmpty(row, column) then
                    a:summonMinion("sandstalker", row, column)
                    coroutine.yield(a:waitForSummonsToLand())
                    return
                end
            end
        end
    end
}
