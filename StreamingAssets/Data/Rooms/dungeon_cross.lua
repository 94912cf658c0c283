-- A square chamber.
return {}
