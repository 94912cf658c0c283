-- A plain hall.
return {}
