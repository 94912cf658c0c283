-- The battle's default sound for each moment; an action's own `sounds` table overrides these.
return {
    cast = "battle/swing",
    hit = "battle/hit",
    miss = "battle/miss",
    heal = "battle/holy",
    charge = "battle/charge",
    death = "battle/death"
}
