-- Lets single-target spells be toggled onto a whole side.
return {}
