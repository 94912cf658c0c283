-- A long gallery.
return {}
