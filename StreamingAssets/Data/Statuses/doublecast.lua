-- The next spell is cast twice.
return {}
