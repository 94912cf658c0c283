-- Where a recruit waits.
return {}
