-- The shop: BUY, SELL and EXIT along the top, the stock (or the bag) down the left, the
-- cursor's item on the right, and the shopkeeper's line below.
local shop = {}

local function Enter(self)
  shop.hover = self.n
  shop.root.Title:SetText(self.item.name)
  local words = UI.Describe("item:" .. self.item.id)
  shop.root.Text:SetText(string.sub(words, string.len(self.item.name) + 2))
end

function Shop_Draw(self)
  shop.root = self
  ReleaseChildren(self.Tabs)
  ReleaseChildren(self.List)
  UI.Button(self.Tabs, "BUY", function() Game.Shop.Tab("buy") end, "ShopTab")
  UI.Button(self.Tabs, "SELL", function() Game.Shop.Tab("sell") end, "ShopTab")
  UI.Button(self.Tabs, "EXIT", function() Game.Shop.Leave() end, "ShopTab")
  self.Header:SetText("GOLD " .. Game.Gold())
  self.Line:SetText(Game.Shop.Line())
  self.Title:SetText("")
  self.Text:SetText("")
  local selling = Game.Shop.Selling()
  if selling ~= shop.selling then shop.selling, shop.hover = selling, nil end
  local first, want
  for n, it in ipairs(selling and Game.Shop.Bag() or Game.Shop.Stock()) do
    local b = CreateFrame("Button", nil, self.List, "ShopRow")
    b:SetText(it.name)
    b.item, b.n = it, n
    CreateFrame("FontString", nil, b, "ShopPrice"):SetText(it.price .. " G" .. (selling and ("   x" .. it.count) or ""))
    b:SetScript("OnEnter", Enter)
    if selling then b:SetScript("OnClick", function(s) Game.Shop.Sell(s.item.id) end)
    else b:SetScript("OnClick", function(s) Game.Shop.Buy(s.item.index) end) end
    first = first or b
    if n == shop.hover then want = b end
  end
  if want or first then (want or first):Focus() end
end
