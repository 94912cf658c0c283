-- Halves magic damage taken.
return {}
