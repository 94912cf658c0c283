-- Something strong waits here.
return {}
