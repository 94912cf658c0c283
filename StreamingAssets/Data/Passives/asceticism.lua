-- Read by the rest site, which raises base Arms and Feet when its holder leaves without resting.
return {}
