-- Defends, with Armor +3 until the caster's next turn; the caster gains a barrier of 20% of its
-- max HP and every other living ally one of 10% (as the caster's barriers go).
return {
    onExecute = function(a)
        local me = a.caster
        local max = me:getFinalStat("maxhp")
        me:setDefending(true)
        a:applyStatus("braced", me, me, 1)
        for ally in a:GetAllAlliesOf(me) do
            if ally.isAlive then
                ally:addBarrier(ally:equals(me) and max * 0.2 or max * 0.1, me)
            end
        end
    end
}
