-- Lifts 5 gold off one enemy, for no MP.
return {
    onExecute = function(a)
        AddGold(5)
    end
}
