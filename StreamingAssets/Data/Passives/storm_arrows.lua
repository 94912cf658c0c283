-- Crits set off on-hit effects.
return {}
