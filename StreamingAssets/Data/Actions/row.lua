-- Switches rows; core.lua halves the damage a back-row unit takes.
return {
    onExecute = function(a)
        a.caster:changeRow()
    end
}
