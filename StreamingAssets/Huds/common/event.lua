-- An event: its title and words, and a row per choice; a choice naming a member or a sigil
-- carries that one's tooltip.
function Event_Draw(self)
  ReleaseChildren(self.Choices)
  self.Title:SetText(Game.Event.Title())
  self.Text:SetText(Game.Event.Text())
  self.Note:SetText("")
  local first, want
  for _, c in ipairs(Game.Event.Choices()) do
    local b = CreateFrame("Button", nil, self.Choices, "EventRow")
    b:SetText(c.label)
    b.item = c
    if c.member > 0 then b:SetTooltip("member:" .. c.member) elseif c.sigil ~= "" then b:SetTooltip("sigil:" .. c.sigil) end
    b:SetScript("OnEnter", function(s) self.Note:SetText(s.item.text) end)
    b:SetScript("OnClick", function(s) Game.Event.Choose(s.item.index) end)
    first = first or b
    if c.selected then want = b end
  end
  if want or first then (want or first):Focus() end
end
