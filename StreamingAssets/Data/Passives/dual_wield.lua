-- Attack (and Undying Strike) read this passive and follow up with an Offhand Attack; the
-- equipment screens let the offhand slot hold a weapon.
return {}
