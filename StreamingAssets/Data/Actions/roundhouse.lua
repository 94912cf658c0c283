-- A strike at the caster's Attack on each target, then each one still standing swaps places with
-- the foe behind it (or steps back into an empty spot).
return {
    onExecute = function(a)
        local targets = {}
        for t in a:getChosenTargets() do table.insert(targets, t) end
        coroutine.yield(a:hitAttempt(a.caster:getFinalStat("mhandattack"), { physical = true }, a.caster, targets))
        for _, t in ipairs(targets) do
            if t.isAlive then
                local row, column = t:getRow(), t:getColumn()
                for other in a:GetAllAlliesOf(t) do
                    if other.isAlive and other:getColumn() == column and other:getRow() == row + 1 then
                        coroutine.yield(other:setRow(row))
                    end
                end
                coroutine.yield(t:setRow(row + 1))
            end
        end
    end
}
