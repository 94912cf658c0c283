-- Does nothing; the turn simply ends.
return {
    sounds = { cast = false },
    onExecute = function(a) end
}
