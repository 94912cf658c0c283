-- Status swap.
return { onExecute = function(a) end }
