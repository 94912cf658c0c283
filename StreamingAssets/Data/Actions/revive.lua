-- Brings a fallen ally back at 1 HP, for 6 MP.
return {
    getCost = function(a) return 6 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do
            if t:getHP() <= 0 then
                a:heal(1, a.caster, { t }, false)
            end
        end
    end
}
