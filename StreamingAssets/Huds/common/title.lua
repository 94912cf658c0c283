function Title_Show(self)
  ReleaseChildren(TitleLadder)
  if Game.Title.HasSave() then UI.Button(TitleLadder, "CONTINUE", function() Game.Title.Continue() end) end
  UI.Button(TitleLadder, "NEW RUN", function() Game.Title.NewRun() end)
  UI.Button(TitleLadder, "ENCYCLOPEDIA", function() Game.Title.Encyclopedia() end)
  UI.Button(TitleLadder, "UNLOCKS", function() Game.Title.Unlocks() end)
  UI.Button(TitleLadder, "OPTIONS", function() Game.Title.Options() end)
  UI.Button(TitleLadder, "QUIT", function() Game.Title.Quit() end)
end
