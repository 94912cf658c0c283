-- A marker on the Necrophobe: her turns raise fallen Barriers while one still stands.
return {}
