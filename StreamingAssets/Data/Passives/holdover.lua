-- A won fight keeps this member's buffs, with their turns left, for the next battle.
return {
    onApply = function(self)
        self:registerHook("onBattleEnd")
    end,
    onBattleEnd = function(unit, victory, self)
        if victory and not unit.isEnemy then
            unit:keepBuffsForNextBattle()
        end
    end
}
