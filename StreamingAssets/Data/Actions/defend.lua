-- Guard until the next action; core.lua halves the damage a defending unit takes.
return {
    onExecute = function(a)
        a.caster:setDefending(true)
    end
}
