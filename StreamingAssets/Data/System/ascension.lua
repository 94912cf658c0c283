-- No ascension layers: burning fights and ascension levels change nothing in battle.
return {}
