-- A way out past something strong.
return {}
