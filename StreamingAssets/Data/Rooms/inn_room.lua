-- A quiet room at the inn, where jobs can be changed; its door leads down to the bar.
return {}
