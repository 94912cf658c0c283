-- Battle effect helpers for actions: a projectile from one unit at others, an effect on a unit.
-- The launch and play forms return their length in seconds; the wait forms hold the action
-- until the flight or the effect is over.
local helper = {}

function helper.launchProjectile(from, targets, id, opts)
    return from:launchProjectile(targets, id, opts)
end

function helper.playEffect(unit, id, opts)
    return unit:playEffect(id, opts)
end

function helper.waitForProjectile(from, targets, id, opts)
    coroutine.yield(from:launchProjectileBlocking(targets, id, opts))
end

function helper.waitForEffect(unit, id, opts)
    coroutine.yield(unit:playEffectBlocking(id, opts))
end

return helper
