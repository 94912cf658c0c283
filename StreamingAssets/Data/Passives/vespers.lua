-- Vespers.
return {}
