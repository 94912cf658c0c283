-- Puts Protected on one ally for 3 turns, for 3 MP.
return {
    getCost = function(a) return 3 end,
    onExecute = function(a)
        local target = a:getFirstTarget()
        if target then
            a:applyStatus("protected", target, a.caster, 3)
        end
    end
}
