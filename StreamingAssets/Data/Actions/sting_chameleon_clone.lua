-- Summons a copy of the caster, as a minion, into the first empty spot of the front row, then
-- the back row.
return {
    onExecute = function(a)
        for row = 0, 1 do
            for column = 0, 2 do
                if a:isEnemySlotEmpty(row, column) then
                    a:summonMinion(a.caster:getEnemyId(), row, column)
                    coroutine.yield(a:waitForSummonsToLand())
                    return
                end
            end
        end
    end
}
