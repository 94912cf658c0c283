-- The inspect window: statuses, stats and passives, each a cursor stop whose words show below.
local rows = {}

local function Row(list, kind, item, label)
  local b = UI.Button(list, label, nil, "PackListRow")
  b.entry = { kind = kind, item = item, text = item.description or "" }
  b:SetScript("OnEnter", function(self) InspectDetail:SetText(self.entry.text) end)
  table.insert(rows, b)
  return b
end

function Inspect_Hovered()
  for _, b in ipairs(rows) do
    if b:IsHovered() then return b.entry end
  end
  return nil
end

function Inspect_Draw(keep)
  local u = Game.Inspect.Unit()
  if not u then return end
  rows = {}
  ReleaseChildren(InspectStatuses)
  ReleaseChildren(InspectStats)
  ReleaseChildren(InspectPassives)
  InspectTitle:SetText(u.title)
  local line = "HP " .. u.hp .. "/" .. u.maxHp .. "   MP " .. u.mp .. "/" .. u.maxMp
  if u.party then line = line .. "   Lv " .. u.level .. "   " .. u.job end
  InspectHp:SetText(line)
  InspectDetail:SetText("")
  local first = nil
  for _, st in ipairs(u.statuses) do
    local b = Row(InspectStatuses, "status", st, st.name .. "   " .. st.turns .. " turns")
    first = first or b
  end
  for _, stat in ipairs(u.core) do Row(InspectStats, "stat", stat, stat.name .. "   " .. stat.text) end
  for _, stat in ipairs(u.derived) do Row(InspectStats, "derived", stat, stat.name .. "   " .. stat.text) end
  local traitShown = u.trait == ""
  for _, p in ipairs(u.passives) do
    Row(InspectPassives, "passive", p, p.name)
    if p.name == u.trait then traitShown = true end
  end
  if not traitShown then
    Row(InspectPassives, "passive", { id = u.traitId, name = u.trait, description = u.traitText }, u.trait)
  end
  local focus = first or rows[1]
  if keep then
    for _, b in ipairs(rows) do
      if b.entry.kind == keep.kind and b.entry.item.id == keep.item.id then focus = b end
    end
  end
  if focus then focus:Focus() end
end
