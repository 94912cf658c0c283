-- Does nothing; the turn simply ends.
return {
    onExecute = function(a) end
}
