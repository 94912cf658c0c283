-- A mark on the core once its last part has fallen.
return {}
