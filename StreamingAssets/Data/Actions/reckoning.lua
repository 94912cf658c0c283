-- Every foe standing in the front row when it lands takes the HP the caster has lost.
return {
    onExecute = function(a)
        local lost = math.floor(a.caster:getMaxHP() - a.caster:getHP())
        if lost < 1 then return end
        local side
        for t in a:getTargets() do side = t end
        if side == nil then return end
        local front = {}
        for u in a:GetAllAlliesOf(side) do
            if u.isAlive and u:getRow() == 0 then table.insert(front, u) end
        end
        coroutine.yield(a:hitAttempt(lost, { hittype = "true", undodgeable = true }, a.caster, front))
    end
}
