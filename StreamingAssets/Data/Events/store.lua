-- The store, where the map has no shop screen: buy from the act's stock until you leave.
local Pool = "act1_shop"

return {
    getOptions = function(ev)
        return {
            { text = "Browse the wares", onChoose = function(ev)
                local stock = {}
                for _, id in ipairs(GetShopItems(Pool)) do
                    table.insert(stock, { id = id, price = RollShopPrice(id) })
                end
                while #stock > 0 do
                    local labels = {}
                    for i, s in ipairs(stock) do labels[i] = { text = GetItemDisplayName(s.id) .. " - " .. s.price .. " gold", item = s.id } end
                    table.insert(labels, "Leave")
                    local pick = coroutine.yield(ev:ChooseOption("You have " .. GetGold() .. " gold.", labels))
                    local s = stock[pick]
                    if not s then return end
                    if GetGold() >= s.price then
                        AddGold(-s.price)
                        AddItem(s.id, 1)
                        table.remove(stock, pick)
                    else
                        coroutine.yield(ev:ShowResultText("Not enough gold."))
                    end
                end
            end },
            { text = "Leave" }
        }
    end
}
