-- While up (isOn), a step onto the spikes costs every living party member a tenth of their max HP
-- (spike_damage). Foes walk around them while they are up.
return {
    onPlayerCollide = require("spike_damage")
}
