-- Chance on Hit +10, and Venom (3 turns of Poison) as an on-hit effect for each battle.
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
    end,
    onBattleStart = function(unit, self)
        unit:addChanceOnHitAction("venom")
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "chanceonhit" then
            return { flat = 10 }
        end
    end
}
