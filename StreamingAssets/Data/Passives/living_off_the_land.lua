-- Read by the Potion, which raises its drinker's lowest base stat.
return {}
