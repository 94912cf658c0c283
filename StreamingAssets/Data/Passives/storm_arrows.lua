-- Chain Lightning joins the on-hit effects for each battle, and a crit sets all of them off
-- (procsOnCrit). It adds no Chance on Hit of its own.
return {
    onApply = function(self)
        self:registerHook("onBattleStart")
        self:registerHook("procsOnCrit")
    end,
    onBattleStart = function(unit, self)
        unit:addChanceOnHitAction("chain_lightning")
    end,
    procsOnCrit = function() return true end
}
