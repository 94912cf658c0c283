-- Each brawler keeps its own. An Attack on the bearer by one of the brawler's allies (not the
-- brawler) draws one free Attack from the brawler; the swings a brawl draws draw no more.
-- One turn of it wears off at the end of each of its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
        self:registerHook("onHitTaken")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    onHitTaken = function(attacker, unit, damage, isCrit, action, hitType, self)
        local brawler = self:getCaster()
        if not action or action:getId() ~= "attack" or attacker == nil or brawler == nil then return end
        if unit:getBattleVar("brawling") == true or attacker:equals(brawler) then return end
        if attacker.isEnemy ~= brawler.isEnemy or not brawler.isAlive or not unit.isAlive then return end
        unit:setBattleVar("brawling", true)
        coroutine.yield(self:executeImmediate(brawler, "attack", { unit }))
        unit:setBattleVar("brawling", false)
    end
}
