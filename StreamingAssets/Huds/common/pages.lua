-- The field menu's pages, one screen each: the commands along the top, the member's header,
-- the page's lists, and the Detail line that describes what the cursor is on.
local Order = { "items", "status", "equip", "passives", "abilities", "jobs" }
local Words = {
  items = "Use what the bag holds.", status = "Spend points on the core stats.", equip = "Wear and take off gear.",
  passives = "Turn passives on and off.", abilities = "The skills and spells this member knows.",
  jobs = "The member's jobs and their sigils.", next = "The next member.", back = "Back to the menu.",
}
local SlotKey = { mainhand = "mainhand", offhand = "offhand", chest = "chest", relica = "relicA", relicb = "relicB" }
local SlotName = { mainhand = "Weapon", offhand = "Offhand", chest = "Armor", relicA = "Relic", relicB = "Relic" }
local Draw, Cancel = {}, {}
local page = {}

local function N(v)
  if v == math.floor(v) then return tostring(math.floor(v)) end
  return string.format("%.2f", v)
end

-- A "kind:id" spec as the game describes it, one line after another ("" for none).
function UI.Describe(spec, who)
  local d = Game.Describe(spec, who)
  if not d then return "" end
  local parts = { d.title }
  if d.subtitle ~= "" then table.insert(parts, d.subtitle) end
  for _, l in ipairs(d.lines) do table.insert(parts, l) end
  if d.text ~= "" then table.insert(parts, d.text) end
  return table.concat(parts, "\n")
end
local Describe = UI.Describe

local function Say(text) page.root.Detail:SetText(text) end

function Pages_Enter(self)
  page.hover = self.key
  if self.enter then self.enter(self) end
  local d = self.describe
  if type(d) == "function" then d = d(self) end
  Say(d or "")
end

local function Button(parent, key, label, item, onClick, describe, template)
  local b = CreateFrame("Button", nil, parent, template or "PageRow")
  b:SetText(label)
  b.key = key
  b.item = item
  b.describe = describe
  if onClick then b:SetScript("OnClick", onClick) end
  b:SetScript("OnEnter", Pages_Enter)
  page.buttons[key] = b
  return b
end

local function Header(r, m)
  local line = m.name .. "    Lv " .. m.level .. "    " .. m.job .. " Lv " .. m.jobLevel
  if m.unspent > 0 then line = line .. "    Points " .. m.unspent end
  r.Header:SetText(line)
end

local function Step(d)
  local n = Game.Pages.Fighters()
  if n < 1 then return end
  Game.Pages.SetMember((Game.Pages.Member() - 1 + d) % n + 1)
  Pages_Draw()
end

local function Command(self)
  local id = self.item.id
  if id == "next" then Step(1)
  elseif id == "back" then Game.Pages.Close()
  elseif id ~= page.id then Game.Field.Page(id, Game.Pages.Member()) end
end

-- The page learns its member and session once the game has it open, on its first update.
function Pages_Show(self)
  page = { root = self, id = self:GetName(), opening = true }
end

function Pages_Update(self)
  if page.root == self and page.opening then Pages_Draw() end
end

function Pages_Draw()
  local r = page.root
  if page.opening then page.opening, page.session = false, Game.Pages.Session() end
  page.buttons, page.first, page.fallback = {}, nil, nil
  ReleaseChildren(r.Commands)
  if r.Left then ReleaseChildren(r.Left) end
  if r.Right then ReleaseChildren(r.Right) end
  local commands = {}
  if page.session ~= "inn" then for _, id in ipairs(Order) do table.insert(commands, id) end end
  table.insert(commands, "next")
  table.insert(commands, "back")
  for _, id in ipairs(commands) do
    Button(r.Commands, "cmd:" .. id, string.upper(id), { id = id }, Command, Words[id], "PageCommand")
  end
  Draw[page.id](r, Game.Member(Game.Pages.Member()))
  local want = page.buttons[page.hover or ""] or page.fallback or page.first
  if want then want:Focus() end
end

function Pages_Action(action)
  if action == "NextMember" then Step(1) elseif action == "PreviousMember" then Step(-1) end
end

function Pages_Cancel()
  if Cancel[page.id] and Cancel[page.id]() then return end
  Game.Pages.Close()
end

-- ---- Items: the consumables, the gear and the key items; Use goes on to the party ----

local function UseItem(self)
  if not self.item.usable then PlaySound("error"); Say(self.item.name .. " can't be used here."); return end
  page.using = self.item.id
  page.buttons["target:1"]:Focus()
  Say("Use " .. self.item.name .. " on whom?")
end

local function UseOn(self)
  if not page.using or not Game.Pages.Items.Use(page.using, self.item.index) then PlaySound("error") end
end

Draw.items = function(r)
  r.Header:SetText("ITEMS")
  local held = false
  for _, it in ipairs(Game.Pages.Items.Consumables()) do
    local b = Button(r.Left, "use:" .. it.id, it.name .. "  x" .. it.count, it, UseItem, it.name .. "\n" .. it.text)
    page.first = page.first or b
    held = held or it.id == page.using
  end
  for _, it in ipairs(Game.Pages.Items.Gear()) do
    local b = Button(r.Left, "gear:" .. it.id, it.name .. "  x" .. it.count, it, nil, function() return Describe("item:" .. it.id) end)
    page.first = page.first or b
  end
  for _, it in ipairs(Game.Pages.Items.Keys()) do
    local line = it.charges >= 0 and (it.name .. "  " .. it.charges) or it.name
    local b = Button(r.Left, "key:" .. it.id, line, it, nil, it.name .. "\n" .. it.text)
    page.first = page.first or b
  end
  for _, t in ipairs(Game.Pages.Items.Targets()) do
    local line = t.name .. "   HP " .. t.hp .. "/" .. t.maxHp .. "   MP " .. t.mp .. "/" .. t.maxMp
    local b = Button(r.Right, "target:" .. t.index, line, t, UseOn, function() return Describe("member:" .. t.index) end)
    page.first = page.first or b
  end
  if not held then page.using = nil end
end

Cancel.items = function()
  if not page.using then return false end
  local b = page.buttons["use:" .. page.using]
  page.using = nil
  if b then b:Focus() end
  return true
end

-- ---- Status: the name, the core stats (Confirm spends a point) and the derived stats ----

local function Spend(self)
  if not Game.Pages.Status.Spend(Game.Pages.Member(), self.item.id) then PlaySound("error"); Say("No points to spend.") end
end

local function Preview(self)
  local m = Game.Member(Game.Pages.Member())
  if m.unspent <= 0 then return end
  local p = Game.Pages.Preview(m.index, "stat", self.item.id)
  if p.core then self.Value:SetText(N(p.core.before) .. " > " .. N(p.core.after)) end
end

Draw.status = function(r, m)
  Header(r, m)
  r.Name = Button(r.Left, "name", m.name, { id = "name" }, function() Game.Rename.Open(m.index) end, "Confirm to rename " .. m.name .. ".")
  for _, c in ipairs(m.core) do
    local b = Button(r.Left, "core:" .. c.id, c.name, c, Spend, function() return Describe("stat:" .. c.id) end)
    b.Value = CreateFrame("FontString", nil, b, "PageValue")
    b.Value:SetText(N(c.base))
    b.enter = Preview
    b:SetScript("OnLeave", function(self) self.Value:SetText(N(self.item.base)) end)
    page.first = page.first or b
  end
  for _, d in ipairs(m.derived) do
    Button(r.Right, "stat:" .. d.id, d.name .. "   " .. d.text, d, nil, function() return Describe("stat:" .. d.id) end, "PageCell")
  end
end

-- ---- Equip: the five slots; Confirm goes into the slot's list, where REMOVE heads a filled one ----

local function Candidates()
  local r, i = page.root, Game.Pages.Member()
  ReleaseChildren(r.Right)
  page.cands = {}
  for _, c in ipairs(Game.Pages.Equip.Candidates(i, page.slot)) do
    local key, label = "cand:" .. c.id, c.name .. "  x" .. (c.count or 1)
    if c.remove then key, label = "cand:remove", "REMOVE"
    elseif c.worn then key, label = "cand:worn:" .. c.id, c.name .. "  (worn)" end
    local text = c.remove and "Take off what the slot holds." or function() return Describe("item:" .. c.id, i) end
    table.insert(page.cands, Button(r.Right, key, label, c, EquipPick, text))
  end
end

function EquipPick(self)
  local c, i = self.item, Game.Pages.Member()
  local done = false
  if c.remove then done = Game.Pages.Equip.Remove(i, page.slot)
  elseif not c.worn then done = Game.Pages.Equip.Equip(i, page.slot, c.id) end
  if not done then PlaySound("error") end
end

local function OpenSlot(self)
  if page.slot ~= self.item.slot then page.slot = self.item.slot; Candidates() end
  if page.cands[1] then page.cands[1]:Focus() else PlaySound("error"); Say("Nothing in the bag fits there.") end
end

Draw.equip = function(r, m)
  Header(r, m)
  for _, s in ipairs(Game.Pages.Equip.Slots(m.index)) do
    local slot = SlotKey[s.slot]
    local text = s.empty and (SlotName[slot] .. ": nothing worn.") or function() return Describe("item:" .. s.id, m.index) end
    local b = Button(r.Left, "slot:" .. slot, SlotName[slot] .. ":  " .. (s.empty and "-" or s.name), { slot = slot, id = s.id }, OpenSlot, text)
    b.enter = function(self) if page.slot ~= slot then page.slot = slot; Candidates() end end
    page.first = page.first or b
  end
  page.slot = page.slot or "mainhand"
  Candidates()
  if page.hover and string.sub(page.hover, 1, 5) == "cand:" then page.fallback = page.cands[1] or page.buttons["slot:" .. page.slot] end
end

Cancel.equip = function()
  if not page.hover or string.sub(page.hover, 1, 5) ~= "cand:" then return false end
  page.buttons["slot:" .. page.slot]:Focus()
  return true
end

-- ---- Passives: the learned ones turn on and off; the gear's and the permanent ones stay ----

local function Toggle(self)
  if self.item.group ~= "sigil" then PlaySound("error"); Say(self.item.name .. " is always on."); return end
  if not Game.Pages.Passives.Toggle(Game.Pages.Member(), self.item.id) then PlaySound("error") end
end

Draw.passives = function(r, m)
  Header(r, m)
  local list = Game.Pages.Passives.List(m.index)
  local function Row(group, p, suffix)
    local b = Button(r.Left, "passive:" .. group .. ":" .. p.id, p.name .. "   " .. suffix, { id = p.id, name = p.name, group = group },
      Toggle, function() return Describe("sigil:" .. p.id, m.index) end, "PageCell")
    page.first = page.first or b
  end
  for _, p in ipairs(list) do if p.learned then Row("sigil", p, p.active and "ON" or "OFF") end end
  for _, p in ipairs(list) do if p.locked then Row("gear", p, "GEAR") end end
  if m.personalityId ~= "" then Row("permanent", { id = m.personalityId, name = m.personality }, "ALWAYS") end
end

-- ---- Abilities: a cell per skill and spell ----

Draw.abilities = function(r, m)
  Header(r, m)
  for _, a in ipairs(Game.Pages.Abilities.List(m.index)) do
    local cost = a.cost > 0 and ("   " .. N(a.cost) .. " " .. a.costType) or ""
    local b = Button(r.Left, "ability:" .. a.id, a.name .. cost, a, nil, a.name .. "  (" .. a.kind .. ")\n" .. a.text, "PageCell")
    page.first = page.first or b
  end
end

-- ---- Jobs: the member's jobs by their hats; the cursor's job shows its sigils; Confirm changes ----

local Changed = { not_here = "Jobs change only at an inn.", same = "That is the current job.", closed = "That job is closed." }

local function Sigils()
  local r, i = page.root, Game.Pages.Member()
  ReleaseChildren(r.Right)
  for _, s in ipairs(Game.Pages.Jobs.Sigils(i, page.job)) do
    local state = s.learned and "   LEARNED" or (s.locked and "   LOCKED" or "")
    local text = s.name .. "  (" .. s.kind .. ")\n" .. (s.text or "")
    if s.locked then text = text .. "\nUnlocked by " .. s.lockJob .. " Renown " .. s.lockRank .. "." end
    Button(r.Right, "sigil:" .. s.id, s.name .. state, s, nil, text, "PageCell")
  end
end

local function ChangeJob(self)
  local result = Game.Pages.Jobs.Change(Game.Pages.Member(), self.item.id)
  if result == "changed" then return end
  PlaySound("error")
  Say(Changed[result] or "That job can't be taken up.")
end

Draw.jobs = function(r, m)
  Header(r, m)
  local jobs = Game.Pages.Jobs.List(m.index)
  local open = false
  for _, j in ipairs(jobs) do open = open or j.id == page.job end
  if not open then page.job = m.jobId end
  for _, j in ipairs(jobs) do
    local b = Button(r.Left, "job:" .. j.id, "        " .. j.name .. "  Lv " .. j.level .. (j.current and "  (current)" or ""), j,
      ChangeJob, j.name .. "  Lv " .. j.level .. "\n" .. j.text)
    b.Hat = CreateFrame("Texture", nil, b, "PageHat")
    b.Hat:SetTexture(j.hat)
    b.enter = function(self) if page.job ~= self.item.id then page.job = self.item.id; Sigils() end end
    if j.current then page.first = b end
  end
  Sigils()
end
