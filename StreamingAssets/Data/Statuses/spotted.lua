-- A marker on a foe a Spotter has picked out.
return {}
