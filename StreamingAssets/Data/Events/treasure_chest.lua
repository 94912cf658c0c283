-- The chest holds a potion and a padded vest, and, while the story is on, the next document for
-- the archive. While the Rift's shards are offered, the Wind Shard can be taken instead, leaving
-- the chest shut.
local Shard = "crystal_wind"

local function document(ev)
    local doc = FindDocument()
    if doc then
        coroutine.yield(ev:ChooseOption(DocumentFoundText(doc), { { text = DocumentTitle(doc), description = DocumentBody(doc) } }))
        GiveDocument(doc)
    end
end

return {
    getOptions = function(ev)
        return {
            { text = "Open it", onChoose = function(ev)
                AddItem("consumable:potion", 1)
                AddItem("chest:padded_vest", 1)
                coroutine.yield(ev:ShowResultText("You find a Potion and a Padded Vest."))
                document(ev)
            end },
            { text = "Take the Wind Shard instead", condition = function(ev) return RiftKnown() and not HasKeyItem(Shard) end,
              onChoose = function(ev)
                TakeShard(Shard)
                coroutine.yield(ev:ShowResultText("The Wind Shard hums on the lid. You take it and leave the chest shut."))
                document(ev)
            end }
        }
    end
}
