-- Brings Grand Cross back where it fell, at 25% HP and with Hatred.
return {
    getChargeTime = function(a) return 12 end,
    onExecute = function(a)
        local row = a.caster:getBattleVar("rebirth_row")
        local column = a.caster:getBattleVar("rebirth_column")
        if row == nil or column == nil or not a:isEnemySlotEmpty(row, column) then return end
        local part = a:spawnEnemyImmediate("neo_exdeath_grand_cross", row, column)
        if part then
            part:setCurrHP(part:getMaxHP() / 4)
            a:applyStatus("zu_interrupt", part, a.caster)
        end
    end
}
