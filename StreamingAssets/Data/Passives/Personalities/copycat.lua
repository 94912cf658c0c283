-- A personality; its part in the story and the events is read off its id.
return {}
