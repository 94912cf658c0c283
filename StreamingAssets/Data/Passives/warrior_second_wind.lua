-- Second Wind.
return {}
