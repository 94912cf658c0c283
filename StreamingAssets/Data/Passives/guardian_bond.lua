-- Shields allies.
return {}
