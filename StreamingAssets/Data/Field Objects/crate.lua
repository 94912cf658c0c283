-- A crate only stands in the way (blocksMovement); nothing happens when it is touched.
return {}
