-- No choices of its own: "Continue" leads on to the recruits. While the Rift's shards are offered,
-- the Earth Shard can be taken instead, and then nobody is met.
local Shard = "crystal_earth"

return {
    getOptions = function(ev)
        if not RiftKnown() or HasKeyItem(Shard) then return {} end
        return {
            { text = "Meet the recruits" },
            { text = "Take the Earth Shard instead", onChoose = function(ev)
                TakeShard(Shard)
                coroutine.yield(ev:ShowResultText("The Earth Shard lies cold by the fire. You take it and walk on."))
            end }
        }
    end
}
