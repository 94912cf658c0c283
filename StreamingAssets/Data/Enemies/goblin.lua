-- Lunges at a random member of the party. Once it has lost a Cure's worth of HP it looks
-- after itself instead: Cure on even turns, Haste on odd ones.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        if me:getMaxHP() - me:getHP() >= 10 then
            ai:SetPendingAction(me, me:getTurnNumber() % 2 == 0 and "cure" or "haste", { me })
            return
        end
        ai:SetPendingAction(me, "lunge", { ai:GetRandomEnemyOf(me) })
    end
}
