-- A marker on an anchored foe; the battle keeps it in its row.
return {}
