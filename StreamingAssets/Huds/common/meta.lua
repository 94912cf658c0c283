-- The meta screens: the encyclopedia, the Unlocks register, the leader and Ascension
-- pickers, the tutorial tip and the name keys.

-- ---- encyclopedia ----
Encyclopedia = {}

local function Enc_Detail(self, cell)
  local e = cell.item
  local d = self.Detail
  if not e.discovered then
    d.Name:SetText("???")
    d.Kind:SetText(e.kind)
    d.Text:SetText("Not yet discovered")
    return
  end
  local t = Game.Encyclopedia.Detail(Encyclopedia.view, e.index)
  d.Name:SetText(t.name)
  d.Kind:SetText(t.kind)
  local words = {}
  for _, k in ipairs({ "body", "lore", "tactics", "description", "stats" }) do
    if t[k] and t[k] ~= "" then table.insert(words, t[k]) end
  end
  d.Text:SetText(table.concat(words, "\n\n"))
end

local function Enc_Open(self, id)
  Encyclopedia.view = id
  ReleaseChildren(EncCells)
  self.cells = {}
  for _, e in ipairs(Game.Encyclopedia.Entries(id)) do
    local b = UI.Button(EncCells, e.discovered and e.name or "???", function() end, "PackCell")
    b.item = e
    b:SetScript("OnEnter", function(b) Enc_Detail(self, b) end)
    table.insert(self.cells, b)
  end
  if self.cells[1] then self.cells[1]:Focus() end
end

function Encyclopedia_Show(self)
  ReleaseChildren(EncTabs)
  self.tabs = {}
  for _, c in ipairs(Game.Encyclopedia.Categories()) do
    local b = UI.Button(EncTabs, c.title .. "   " .. c.found .. "/" .. c.total, function(b) Enc_Open(self, b.item.id) end)
    b.item = c
    table.insert(self.tabs, b)
  end
  Enc_Open(self, self.tabs[1].item.id)
end

local function Enc_Tab(self)
  for i, b in ipairs(self.tabs) do
    if b.item.id == Encyclopedia.view then return i, b end
  end
end

local function Enc_OnCell(self)
  for _, b in ipairs(self.cells) do
    if b:IsHovered() then return true end
  end
  return false
end

function Encyclopedia_Action(self, action)
  local i = Enc_Tab(self)
  local n = #self.tabs
  if action == "NextMember" then i = i % n + 1
  elseif action == "PreviousMember" then i = (i + n - 2) % n + 1
  else return end
  Enc_Open(self, self.tabs[i].item.id)
end

function Encyclopedia_Cancel(self)
  if Enc_OnCell(self) then
    local _, tab = Enc_Tab(self)
    tab:Focus()
  else
    Game.Encyclopedia.Close()
  end
end

-- ---- unlocks ----
Unlocks = {}

local function Unl_Sigils(rows)
  ReleaseChildren(UnlSigils)
  for _, s in ipairs(rows) do
    local b = UI.Button(UnlSigils, s.name .. "   " .. s.kind .. (s.rank and not s.unlocked and "   (locked)" or ""), function() end, "PackCell")
    b.item = s
    b:SetTooltip(s.tooltip)
  end
end

local function Unl_Job(row)
  Unlocks.view = row.id
  UnlName:SetText(row.name .. (row.isNew and "   NEW" or ""))
  local j = Game.Unlocks.Job(row.id)
  if not j then
    UnlText:SetText("Locked   " .. row.progress)
    Unl_Sigils({})
    return
  end
  local r = j.renownInfo
  UnlText:SetText(j.description .. "\n\nRenown " .. r.rank .. " / " .. r.max .. "   (" .. r.jp .. " JP" .. (r.maxed and "" or ", " .. r.next .. " to the next") .. ")")
  local all = {}
  for _, s in ipairs(j.open) do table.insert(all, s) end
  for _, s in ipairs(j.locked) do table.insert(all, s) end
  Unl_Sigils(all)
end

local function Unl_Progress()
  Unlocks.view = "acts"
  local p = Game.Unlocks.Progress()
  UnlName:SetText("ACTS & FEATURES")
  local lines = { p.allActs and "Every act is open" or ("Act 1 to Act " .. p.acts .. " are open") }
  for _, m in ipairs(p.rows) do
    table.insert(lines, m.name .. (m.earned and "" or "   (" .. m.requires .. ")"))
  end
  UnlText:SetText(table.concat(lines, "\n"))
  Unl_Sigils({})
end

local function Unl_Records()
  Unlocks.view = "records"
  UnlName:SetText("RECORDS")
  local lines = {}
  for _, c in ipairs(Game.Unlocks.Records()) do table.insert(lines, c.label .. ":  " .. c.value) end
  table.insert(lines, "")
  for _, c in ipairs(Game.Unlocks.Deeds()) do table.insert(lines, c.label .. ":  " .. c.value) end
  UnlText:SetText(table.concat(lines, "\n"))
  Unl_Sigils({})
end

function Unlocks_Show(self)
  ReleaseChildren(UnlJobs)
  local first = nil
  for _, row in ipairs(Game.Unlocks.Jobs()) do
    local b = UI.Button(UnlJobs, row.name .. (row.isNew and "   NEW" or "") .. (row.unlocked and ("   Renown " .. row.renown) or "   locked"), function() end)
    b.item = row
    b:SetScript("OnEnter", function(b) if Unlocks.view ~= b.item.id then Unl_Job(b.item) end end)
    first = first or b
  end
  local acts = UI.Button(UnlJobs, "Acts & Features", function() end)
  acts.item = { id = "acts" }
  acts:SetScript("OnEnter", function() if Unlocks.view ~= "acts" then Unl_Progress() end end)
  local records = UI.Button(UnlJobs, "Records", function() end)
  records.item = { id = "records" }
  records:SetScript("OnEnter", function() if Unlocks.view ~= "records" then Unl_Records() end end)
  Unl_Job(first.item)
  first:Focus()
end

-- ---- leader ----
Leader = {}

local function Leader_Card(c)
  Leader.view = c.id
  ReleaseChildren(LeaderSigils)
  if c.random then
    LeaderName:SetText("RANDOM")
    LeaderText:SetText("A leader of any open job, chosen at random.")
    return
  end
  local r = c.renownInfo
  LeaderName:SetText(c.name)
  LeaderText:SetText(c.description .. "\n\nRenown " .. r.rank .. " / " .. r.max)
  for _, s in ipairs(c.sigils) do
    local b = UI.Button(LeaderSigils, s.name .. "   " .. s.kind, function() end, "PackCell")
    b.item = s
    b:SetTooltip(s.tooltip)
  end
end

function Leader_Show(self)
  ReleaseChildren(LeaderChoices)
  local last = nil
  for _, c in ipairs(Game.Leader.Choices()) do
    local b = UI.Button(LeaderChoices, c.random and "RANDOM" or c.name, function(b) Game.Leader.Choose(b.item.id) end)
    b.item = c
    b:SetScript("OnEnter", function(b) if Leader.view ~= b.item.id then Leader_Card(b.item) end end)
    if c.last or not last then last = b end
  end
  Leader_Card(last.item)
  last:Focus()
end

-- ---- ascension ----
local function Asc_Describe(level, levels)
  if level == 0 then
    AscText:SetText("Ascension 0: the run as it comes.")
    return
  end
  local lines = {}
  for l = level, 1, -1 do
    local t = levels[l + 1]
    table.insert(lines, "Ascension " .. l .. ":  " .. t.name .. "\n" .. t.description)
  end
  AscText:SetText(table.concat(lines, "\n\n"))
end

function Ascension_Show(self)
  ReleaseChildren(AscLevels)
  local levels = Game.Ascension.Levels()
  local start = nil
  for _, t in ipairs(levels) do
    if t.unlocked then
      local b = CreateFrame("Button", "Level" .. t.level, AscLevels, "PackLevel")
      b:SetText(tostring(t.level))
      b:SetScript("OnClick", function(b) Game.Ascension.Choose(b.item.level) end)
      b.item = t
      b:SetScript("OnEnter", function(b) Asc_Describe(b.item.level, levels) end)
      if t.initial then start = b end
    else
      UI.Text(AscLevels, t.level .. "\nlocked", "PackLevelText")
    end
  end
  if start then
    Asc_Describe(start.item.level, levels)
    start:Focus()
  end
end

-- ---- tutorial tip ----
function Tip_Show(self)
  if Game.Tip.Count() == 0 then return end
  TipTitle:SetText(Game.Tip.Title())
  TipText:SetText(Game.Tip.Text())
  TipPage:SetText(Game.Tip.Index() .. " / " .. Game.Tip.Count())
  self.Next:SetText(Game.Tip.Last() and "GOT IT" or "NEXT")
  self.Back:SetShown(Game.Tip.Index() > 1)
  self.Next:Focus()
end

-- ---- name keys ----
function Rename_Refresh()
  RenameText:SetText(Game.Rename.Text())
end

function Rename_Show(self)
  local m = Game.Rename.Member()
  RenameTitle:SetText("A NEW NAME" .. (m and (" FOR " .. m.name) or ""))
  ReleaseChildren(RenameKeys)
  for _, row in ipairs(Game.Rename.Rows()) do
    for i = 1, #row do
      local c = string.sub(row, i, i)
      local b = UI.Button(RenameKeys, c, function(b) Game.Rename.Type(b.letter) Rename_Refresh() end, "PackKey")
      b.letter = c
    end
  end
  Rename_Refresh()
end
