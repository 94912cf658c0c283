-- The field menu: the pages down the left, a card per member on the right, the gold below.
local Commands = {
  { id = "items", label = "ITEMS" }, { id = "status", label = "STATUS" }, { id = "equip", label = "EQUIP" },
  { id = "passives", label = "PASSIVES" }, { id = "abilities", label = "ABILITIES" }, { id = "jobs", label = "JOBS" },
}

function UI.MemberLine(m)
  return m.name .. "   Lv " .. m.level .. "   " .. m.job .. "   HP " .. math.floor(m.hp) .. "/" .. math.floor(m.maxHp)
end

function FieldMenu_Show(self)
  local hovered = nil
  ReleaseChildren(FieldCommands)
  ReleaseChildren(FieldCards)
  for _, c in ipairs(Commands) do
    local b = UI.Button(FieldCommands, c.label, function(self) if not Game.Field.Page(self.item.id, 1) then Game.Field.Classic(self.item.id, 1) end end)
    b.item = { id = c.id }
  end
  UI.Button(FieldCommands, "OPTIONS", function() Game.Field.Options() end)
  UI.Button(FieldCommands, "SAVE AND QUIT", function() Game.Field.SaveAndQuit() end)
  for _, m in ipairs(Game.Party()) do
    local card = UI.Button(FieldCards, UI.MemberLine(m), function(self) Game.Field.Page("status", self.index) end, "PackCard")
    card.index = m.index
    card:SetTooltip("member:" .. m.index)
    local icons = CreateFrame("Frame", nil, card, "PackIconRow")
    for _, st in ipairs(m.statuses) do
      local icon = CreateFrame("Texture", nil, icons, "PackIcon")
      icon:SetTexture(st.icon)
      icon:SetTooltip(st.tooltip)
    end
  end
  FieldGold:SetText("GOLD " .. Game.Gold())
end
