-- A quarter of the foe's HP, once a battle, for 6 MP.
return {
    sounds = { cast = "battle/gravity" },
    getCost = function(a) return 6 end,
    onExecute = function(a)
        for t in a:getChosenTargets() do t:takeDamage(math.floor(t:getHP() / 4)) end
    end
}
