-- No choices of its own: "Continue" leads on to the recruits.
return {}
