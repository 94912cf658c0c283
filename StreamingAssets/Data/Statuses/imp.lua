-- An Imp at its bearer's side. Each foe its bearer's Attack or Fireball hits takes a strike of the
-- Imp's own at the bearer's Attack; a Fireball is then echoed once at that foe. One turn of it
-- wears off at the end of each of its bearer's turns.
return {
    onBattleApplyStatus = function(applied, unit, applier, self)
        self:registerHook("onTurnEnd")
        self:registerHook("onHit")
    end,
    onTurnEnd = function(unit, self)
        self:decrement()
    end,
    onHit = function(unit, target, damage, isCrit, action, self)
        if action == nil or action:GetActionBattleVar("is_proc") == true then return end
        local id = action:getId()
        if id ~= "attack" and id ~= "fireball" then return end
        if not target.isAlive then return end
        coroutine.yield(self:hitAttempt(unit:getFinalStat("mhandattack"), { physical = true }, unit, { target }))
        if id == "fireball" and target.isAlive and unit.isAlive then
            coroutine.yield(self:executeImmediate(unit, "fireball", { target }, { is_proc = true }))
        end
    end
}
