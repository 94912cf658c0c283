-- A personality with no effect of its own.
return {}
