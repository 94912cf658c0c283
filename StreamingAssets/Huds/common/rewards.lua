-- The spoils of a won fight: the totals, a row per member with what they earned, the loot to
-- take (one by one, or all with Take All), and CONTINUE once it is taken.
local rewards = {}

function Rewards_Draw(self)
  rewards.root = self
  ReleaseChildren(self.Members)
  ReleaseChildren(self.Loot)
  self.Header:SetText("VICTORY    EXP " .. Game.Rewards.Exp() .. "    JP " .. Game.Rewards.Jp() .. "    GOLD " .. Game.Rewards.Gold())
  for _, m in ipairs(Game.Rewards.Members()) do
    local b = UI.Button(self.Members, m.name .. "   Lv " .. m.level .. "   +" .. m.expGain .. " EXP   +" .. m.jpGain .. " JP   " .. m.epithetText, nil, "RewardRow")
    b:SetTooltip("member:" .. m.index)
  end
  local want
  for _, l in ipairs(Game.Rewards.Loot()) do
    local label = (l.id ~= "" and l.name) or (l.line ~= "" and l.line) or l.id
    local b = UI.Button(self.Loot, label .. (l.taken and "   TAKEN" or ""), function(s) Game.Rewards.Take(s.index) end, "RewardLoot")
    b.index = l.index
    if l.tooltip ~= "" then b:SetTooltip(l.tooltip) end
    b:SetScript("OnEnter", function(s) rewards.hover = s.index end)
    if l.index == rewards.hover then want = b end
  end
  if want then want:Focus() end
end

function Rewards_Continue()
  if Game.Rewards.Continue() then rewards.hover = nil else rewards.root.Note:SetText("Take the spoils first.") end
end
