-- A way out past the recruits.
return {}
