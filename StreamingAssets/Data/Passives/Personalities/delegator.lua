-- No MP of its own. At the start of each battle every ally learns Breath Taker for the battle;
-- Breath Taker reads this passive to hand a stolen Spell to the allies as well.
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
    end,
    onCalculateStat = function(member, stat, self)
        if stat == "maxmp" then
            return { multiplier = 0 }
        end
    end,
    onBattleStart = function(unit, self)
        for ally in self:GetLivingAlliesOf(unit) do
            if not ally:equals(unit) then ally:addTemporaryAction("breath_taker") end
        end
    end
}
