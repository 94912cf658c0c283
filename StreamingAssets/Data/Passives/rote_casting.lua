-- Each cast of the same spell charges faster.
return {}
