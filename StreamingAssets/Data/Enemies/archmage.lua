-- Silences the party's strongest caster while one goes unsilenced; otherwise hurls a Fireball at
-- a random member of the party.
return {
    onEnemyTurn = function(ai)
        local me = ai:getSelf()
        local caster = nil
        for u in ai:GetLivingEnemiesOf(me) do
            if not u:hasStatus("silence") and (caster == nil or u:getFinalStat("magicattack") > caster:getFinalStat("magicattack")) then
                caster = u
            end
        end
        if caster ~= nil then
            ai:SetPendingAction(me, "silence", { caster })
        else
            ai:SetPendingAction(me, "fireball", { ai:GetRandomEnemyOf(me) })
        end
    end
}
