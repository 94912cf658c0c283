-- Puts Protect on the ally it is aimed at for 3 turns, after a short wind-up.
return {
    getChargeTime = function(a) return 60 end,
    onExecute = function(a)
        local target = a:getFirstTarget()
        if target then
            a:applyStatus("protect", target, a.caster, 3)
        end
    end
}
