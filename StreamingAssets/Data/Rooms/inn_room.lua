-- A quiet room to rest in.
return {}
