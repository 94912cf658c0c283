-- A count, one for each Earlier Build that stood with the bearer when the fight began.
return {}
