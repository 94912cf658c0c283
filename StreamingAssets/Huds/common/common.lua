-- Helpers every screen of the packs shares.
UI = {}

function UI.Button(parent, text, onClick, template)
  local b = CreateFrame("Button", nil, parent, template or "PackButton")
  b:SetText(text)
  if onClick then b:SetScript("OnClick", onClick) end
  return b
end

function UI.Text(parent, text, template)
  local t = CreateFrame("FontString", nil, parent, template or "PackText")
  t:SetText(text or "")
  return t
end

-- A row that Left/Right adjusts calls its own leftRight function.
function Ui_LeftRight(self, direction)
  if self.leftRight then self.leftRight(self, direction) end
end
