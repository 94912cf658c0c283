-- A mark on summoned foes; the victory sums leave them out.
return {}
