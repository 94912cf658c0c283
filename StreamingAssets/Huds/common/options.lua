-- Options: the pages down the left; hovering one shows its rows, Confirm goes into them.
Options = {}

local function RowText(row)
  if row.volume then return row.label .. ":  " .. math.floor(row.level * 100 + 0.5) .. "%" end
  return row.label .. ":  " .. row.value
end

local function Step(button, direction)
  local row = Game.Options.Step(Options.open, button.item.id, direction)
  if row then button.item = row; button:SetText(RowText(row)) end
end

function Options.ShowPage(id)
  if Options.open == id then return end
  Options.open = id
  ReleaseChildren(OptionsRows)
  Options.rows = {}
  if id == "controls" then
    UI.Text(OptionsRows, "Keys are set from the game's own Controls options.")
    return
  end
  for _, row in ipairs(Game.Options.Rows(id)) do
    local b = CreateFrame("Button", row.id, OptionsRows, "PackRow")
    b:SetText(RowText(row))
    b:SetScript("OnClick", function(self) if not self.item.volume then Step(self, 1) end end)
    b.item = row
    b.leftRight = Step
    table.insert(Options.rows, b)
  end
end

function Options_Show(self)
  Options.open = nil
  Options.pages = {}
  local list = {}
  for _, page in ipairs(Game.Options.Pages()) do table.insert(list, { id = page.id, title = page.title }) end
  table.insert(list, { id = "controls", title = "CONTROLS" })
  for _, page in ipairs(list) do
    local label = string.upper(string.sub(page.id, 1, 1)) .. string.sub(page.id, 2)
    local b = UI.Button(OptionsPages, label, function(self)
      Options.ShowPage(self.page)
      if Options.rows[1] then Options.rows[1]:Focus() end
    end)
    b.page = page.id
    b:SetScript("OnEnter", function(self) Options.ShowPage(self.page) end)
    Options.pages[page.id] = b
  end
  UI.Button(OptionsPages, "Close", function() Game.Options.Close() end)
  local start = Game.Options.Start()
  if start then
    Options.ShowPage(start.page)
    for _, b in ipairs(Options.rows) do
      if b.item.id == start.row then b:Focus() end
    end
  else
    Options.ShowPage("audio")
    Options.pages["audio"]:Focus()
  end
end

function Options_Cancel(self)
  for _, b in ipairs(Options.rows) do
    if b:IsHovered() then Options.pages[Options.open]:Focus(); return end
  end
  Game.Options.Close()
end
