-- No epithet checks.
return {}
