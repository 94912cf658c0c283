-- Delay.
return { onExecute = function(a) end }
