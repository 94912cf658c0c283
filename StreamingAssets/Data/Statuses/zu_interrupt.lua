-- A mark on a part the Rift called back.
return {}
