-- The recruit camp: a card per recruit on offer (Confirm takes them on), their core stats and
-- a chip for every sigil they know.
local function Chip(list, sigil)
  local b = CreateFrame("Button", nil, list, "RecruitChip")
  b:SetText(sigil.name)
  b:SetTooltip(sigil.tooltip)
end

function Recruit_Draw(self)
  ReleaseChildren(self.Offers)
  local offers = Game.Recruit.Offers()
  local width = math.floor((1800 - 40 * (#offers - 1)) / math.max(#offers, 1))
  local first
  for k, m in ipairs(offers) do
    local o = CreateFrame("Frame", nil, self.Offers, "RecruitOffer")
    o:SetSize(width, 800)
    o.Card:SetText(m.name .. "   Lv " .. m.level .. "   " .. m.job .. "\nHP " .. m.maxHp .. "   MP " .. m.maxMp .. "   " .. m.personality)
    o.Card:SetTooltip("member:" .. m.index)
    o.Card.pick = k
    o.Card:SetScript("OnClick", function(s) Game.Recruit.Pick(s.pick) end)
    for _, c in ipairs(m.core) do
      local b = CreateFrame("Button", nil, o.Stats, "RecruitStat")
      b:SetText(c.short .. " " .. c.text)
      b:SetTooltip(c.tooltip)
    end
    for _, s in ipairs(m.actions) do Chip(o.Sigils, s) end
    for _, s in ipairs(m.passives) do Chip(o.Sigils, s) end
    first = first or o.Card
  end
  if first then first:Focus() end
end
