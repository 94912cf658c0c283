-- Haymaker's wind-up: a marker on the Guardian while the blow charges.
return {}
