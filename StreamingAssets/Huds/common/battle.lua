-- The battle's own screens: the pause menu, the combat log, the sigil pick, the level-up,
-- the run summary and what the run earned.

-- ---- pause ----
local PauseLabels = {
  resume = "RESUME", party = "PARTY", map = "MAP", log = "COMBAT LOG",
  retry = "RETRY BATTLE", mainmenu = "MAIN MENU", quit = "QUIT GAME",
}

function Pause_Show(self)
  self.No = self.Confirm.No
  ReleaseChildren(PauseList)
  self.buttons = {}
  for _, c in ipairs(Game.Pause.Commands()) do
    local b = UI.Button(PauseList, PauseLabels[c.id] or c.id, function(b) Pause_Do(self, b.id) end)
    b.id = c.id
    b:SetEnabled(c.available)
    self.buttons[c.id] = b
  end
  self.buttons.resume:Focus()
end

function Pause_Do(self, id)
  self.last = id
  if id == "retry" then
    PauseList:Hide()
    self.Confirm:Show()
    self.No:Focus()
  else
    Game.Pause.Do(id)
  end
end

function Pause_Back(self)
  self.Confirm:Hide()
  PauseList:Show()
  self.buttons.retry:Focus()
end

function Pause_Focus(self)
  local b = self.buttons[self.last or "resume"]
  if b then b:Focus() end
end

function Pause_Cancel(self)
  if self.Confirm:IsShown() then Pause_Back(self) else Game.Pause.Resume() end
end

-- ---- combat log ----
function CombatLog_Show(self)
  local s = Game.CombatLog.Summary()
  LogSummary:SetText(s.events .. " events over " .. s.secondsText)
  ReleaseChildren(LogLines)
  local last = nil
  for _, moment in ipairs(Game.CombatLog.Moments()) do
    if moment.kind ~= "time" then UI.Text(LogLines, moment.title, "PackText") end
    for _, line in ipairs(moment.lines) do
      local b = UI.Button(LogLines, string.rep("  ", line.depth) .. line.text, nil, "PackLine")
      b.item = line
      if line.tooltip ~= "" then
        b.explain = line.tooltip
        b:SetTooltip(line.tooltip)
      end
      last = b
    end
  end
  if last then last:Focus() end
end

-- ---- sigil pick ----
local function SigilPick_Reroll_Label(b)
  b:SetText("REROLL (" .. Game.SigilPick.Rerolls() .. " LEFT)")
  b:SetEnabled(Game.SigilPick.Rerolls() > 0)
end

function SigilPick_Show(self)
  local m = Game.SigilPick.Member()
  if not m then return end
  SigilTitle:SetText(m.name .. "   " .. m.job .. " " .. m.jobLevelFrom .. " > " .. m.jobLevelTo .. ":   PICK A SIGIL")
  ReleaseChildren(SigilChoices)
  local first = nil
  for _, c in ipairs(Game.SigilPick.Choices()) do
    local b = UI.Button(SigilChoices, c.name .. "   " .. c.kind .. "   " .. c.costText,
      function(b) Game.SigilPick.Pick(b.item.index) end)
    b.item = c
    b:SetTooltip(c.tooltip)
    b:SetScript("OnEnter", function(b) SigilHelp:SetText(b.item.description) end)
    first = first or b
  end
  SigilPick_Reroll_Label(self.Reroll)
  if first then first:Focus() end
end

function SigilPick_Reroll(b)
  if Game.SigilPick.Reroll() then SigilPick_Show(b:GetParent()) else SigilPick_Reroll_Label(b) end
end

-- ---- level up ----
local function LevelUp_Refresh(self)
  local m = Game.LevelUp.Member()
  if not m then return end
  LevelPoints:SetText("POINTS TO SPEND: " .. m.points .. "      " .. Game.LevelUp.Current() .. " of " .. #Game.LevelUp.Members())
  for _, row in ipairs(self.rows) do
    local p = Game.LevelUp.Preview(row.item.id)
    row.Value:SetText(m.points > 0 and (p.text .. " > " .. p.afterText) or p.text)
  end
  self.Continue:SetEnabled(m.points <= 0)
end

function LevelUp_Show(self)
  local m = Game.LevelUp.Member()
  if not m then return end
  LevelTitle:SetText("LEVEL UP   " .. m.name .. "   Lv " .. m.level .. "   " .. m.job)
  LevelHelp:SetText("")
  ReleaseChildren(LevelStats)
  self.rows = {}
  for _, stat in ipairs(m.core) do
    local b = CreateFrame("Button", nil, LevelStats, "PackStat")
    b:SetText(stat.name)
    b.item = stat
    b:SetTooltip(stat.tooltip)
    b:SetScript("OnClick", function(b) LevelUp_Spend(self, b) end)
    b:SetScript("OnEnter", function(b)
      local d = Game.Describe(b.item.tooltip)
      LevelHelp:SetText(d and d.text or "")
    end)
    table.insert(self.rows, b)
  end
  LevelUp_Refresh(self)
  self.rows[1]:Focus()
end

function LevelUp_Spend(self, b)
  if Game.LevelUp.Spend(b.item.id) then
    LevelUp_Refresh(self)
    if Game.LevelUp.Points() <= 0 then self.Continue:Focus() end
  end
end

function LevelUp_Continue(b)
  if Game.LevelUp.Continue() == "next" then LevelUp_Show(b:GetParent()) end
end

function LevelUp_Action(self, action)
  local n = #Game.LevelUp.Members()
  if n < 2 then return end
  local at = Game.LevelUp.Current()
  if action == "NextMember" then at = at % n + 1
  elseif action == "PreviousMember" then at = (at + n - 2) % n + 1
  else return end
  if Game.LevelUp.Show(at) then LevelUp_Show(self) end
end

-- ---- run summary ----
RunSummary = {
  Words = { over = "THE RUN IS OVER", victory = "VICTORY", ["true"] = "THE TRUE ENDING", rift = "LOST IN THE RIFT" },
}

local SummaryStates = { fell = "FELL", stood = "STOOD", reserve = "IN RESERVE" }

function RunSummary_Show(self)
  local r = Game.RunSummary.Report()
  if not r then return end
  SummaryTitle:SetText(RunSummary.Words[r.result] or r.result)
  if r.victory then SummaryCause:SetText("Final foe: " .. r.boss)
  else SummaryCause:SetText("Fell to: " .. r.cause) end
  SummaryFacts:SetText("Floor " .. r.floor .. "   Battles won " .. r.battles .. "   Gold " .. r.gold .. "   Time " .. r.time)
  ReleaseChildren(SummaryButtons)
  self.retry = UI.Button(SummaryButtons, "RETRY SEED", function() Game.RunSummary.RetrySeed() end)
  UI.Button(SummaryButtons, "NEW RUN", function() Game.RunSummary.NewRun() end)
  UI.Button(SummaryButtons, "MAIN MENU", function() Game.RunSummary.MainMenu() end)
  ReleaseChildren(SummaryParty)
  for _, m in ipairs(Game.RunSummary.Party()) do
    local b = UI.Button(SummaryParty, m.name .. "   Lv " .. m.level .. "   " .. m.job .. "   " .. SummaryStates[m.state], nil, "PackCard")
    b.item = m
    if m.tooltip ~= "" then b:SetTooltip(m.tooltip) end
  end
  self.retry:Focus()
  if Game.RunSummary.HasReveal() then Game.RunSummary.ShowReveal() end
end

function RunSummary_Focus(self)
  if self.retry then self.retry:Focus() end
end

-- ---- what the run earned ----
function Reveal_Show(self)
  local d = Game.Reveal.Data()
  if not d then return end
  ReleaseChildren(RevealLines)
  for _, g in ipairs(d.renown) do
    local b = UI.Button(RevealLines, g.job .. "   +" .. g.earned .. " JP   Renown " .. g.rank .. "   " .. g.next, nil, "PackLine")
    if g.tooltip ~= "" then b:SetTooltip(g.tooltip) end
  end
  for _, deed in ipairs(d.deeds) do UI.Text(RevealLines, deed.name .. "   +" .. deed.amount) end
  for _, u in ipairs(d.unlocks) do
    local b = UI.Button(RevealLines, u.kind .. ":   " .. u.name, nil, "PackLine")
    b:SetTooltip(u.tooltip)
  end
  for _, line in ipairs(d.nextUp) do UI.Text(RevealLines, line) end
  self.Continue:Focus()
end
