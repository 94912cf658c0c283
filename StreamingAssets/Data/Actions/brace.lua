-- Defends, with Armor +3 until the caster's next turn.
return {
    onExecute = function(a)
        a.caster:setDefending(true)
        a:applyStatus("braced", a.caster, a.caster, 1)
    end
}
