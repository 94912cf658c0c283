using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static GameRun;
using Action = KeyBindingManager.GameAction;

/// <summary>
/// How a run ends and is left: the party wipe's game-over window, the final boss's victory and the
/// run summary's ways on, the battle's pause menu's Main Menu, the
/// developer console opened on its key and its commands, and the story told along the way.
/// </summary>
public class RunEndTests
{
    [Fact]
    public void AFightThePartyGivesUpIsLostEndsTheRunDeletesTheSaveAndTheMainMenuButtonLeadsToTheTitle()
    {
        StartRun();
        Assert.True(RunSaveService.HasSave());
        EnterFirstFight();

        while (WaitForTurn()) Command("STALL");

        Assert.True(BattleController.Instance.playerUnits.All(p => !p.IsAlive()));
        Assert.True(Until(() => GameOverWindow.IsShowing));
        Assert.False(RunSaveService.HasSave());
        GameRun.Frames(60);
        GameRun.Click("MainMenuButton");
        Assert.True(Until(() => ScreenHost.IsFront(GameScreen.Title) && !GameOverWindow.IsShowing));
        Assert.Null(GameRun.Find("Continue"));
    }

    [Fact]
    public void TheFinalBossFallWinsTheRunAndItsSummaryRetriesTheSeedOrStartsANewRun()
    {
        // The profile and the unlocks keep a run's end only outside batch mode, or with these hooks set.
        ProfileService.ForceRecordInBatchMode = MetaProgression.ForceActive = true;
        try
        {
            StartRun();
            string seed = ExpeditionState.Instance.seed;
            // As for a player who has opened every act: the run is the whole adventure, and this is its last act's boss.
            ExpeditionState.Instance.Meta.finalAct = 0;
            ExpeditionState.Instance.CurrentAct = ExpeditionState.Instance.RunFinalAct;
            Console("battle king_slime");
            Assert.True(Until(() => BattleController.Instance != null && BattleController.Instance.battleInProgress));
            foreach (var enemy in BattleController.Instance.enemyUnits.ToList()) BattleController.Instance.KillUnit(enemy);

            // The victory's pages are confirmed; back on the map the final act's clear ends the run.
            Assert.True(Until(() => { if (!GameOverWindow.IsShowing) KeyBindingManager.Instance.InjectPress(Action.Confirm);
                                      return GameOverWindow.IsShowing; }));
            Assert.True(GameOverWindow.IsVictory);
            Assert.Equal(1, ProfileService.Profile.runsWon);
            Assert.True(Until(() => UnlockRevealScreen.IsOpen));
            GameRun.Click("ContinueButton");
            GameRun.Frames(30);
            Assert.False(UnlockRevealScreen.IsOpen);

            GameRun.Click("RetrySeedButton");
            Assert.True(Until(() => ScreenHost.IsFront(GameScreen.Map) && !GameOverWindow.IsShowing));
            Assert.Equal(seed, ExpeditionState.Instance.seed);

            // A lost fight's summary offers a fresh run at the tier the win unlocked.
            GameRun.Frames(30);
            Press(Action.FieldMenu, 30);
            EnterFirstFight();
            Console("killmember 0");
            Assert.True(Until(() => GameOverWindow.IsShowing));
            GameRun.Frames(60);
            GameRun.Click("NewRunButton");
            GameRun.Frames(5);
            GameRun.Click("Level1");
            Assert.True(Until(() => !GameOverWindow.IsShowing && Map.MapPlayerTracker.Instance != null));
            Assert.NotEqual(seed, ExpeditionState.Instance.seed);
            Assert.Equal(1, ExpeditionState.Instance.AscensionLevel);
        }
        finally { ProfileService.ForceRecordInBatchMode = MetaProgression.ForceActive = false; }
    }

    [Fact]
    public void MainMenuFromTheBattlesPauseMenuAsksFirstAndKeepsTheRunAsItStoodBeforeTheFight()
    {
        StartRun();
        EnterFirstFight();

        // MAIN MENU asks first; BACK keeps the fight, confirming returns to the title.
        Press(Action.FieldMenu, 10);
        GameRun.Click("MainMenuButton");
        GameRun.Frames(2);
        GameRun.Click("BackButton");
        GameRun.Frames(2);
        Assert.True(BattlePauseMenu.IsUp && BattlePauseMenu.Instance.PageName == "Main");
        GameRun.Click("MainMenuButton");
        GameRun.Frames(2);
        GameRun.Click("ConfirmButton");
        Assert.True(Until(() => ScreenHost.IsFront(GameScreen.Title) && BattleController.Instance == null));

        // The title offers Continue; the save is the run as it stood on the way into the fight.
        Assert.NotNull(GameRun.Find("Continue"));
        Assert.Empty(RunSaveService.Load().Map.path);
    }

    [Fact]
    public void TheConsoleLoadroomCommandOpensTheFieldSceneWithThatRoom()
    {
        StartRun();

        Console("loadroom dungeon_hall");

        // The room's ground layer is laid from its file's first tile at (0, 0).
        Assert.True(Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Field"
            && UnityEngine.Object.FindObjectsByType<UnityEngine.Tilemaps.Tilemap>(FindObjectsSortMode.None)
                .Any(t => t.HasTile(Vector3Int.zero))));
    }

    [Fact]
    public void AFightStartedInAFieldRoomOpensEndsAndTheRoomComesBack()
    {
        StartRun();
        var core = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table;
        try
        {
            LuaEnvironment.Instance.CoreScript.DoString("core.onRoomCleared = function(room) cleared_room = room end");
            Console("loadroom elite_room");
            Assert.True(Until(() => FieldSceneLoader.Instance != null && FieldSceneLoader.Instance.IsReady));

            // The room's foe, an elite of the floor, comes on a cell a step, along its longer way first.
            var foe = FloorController.Instance.roomObjects.Single(o => o.isFormation);
            Assert.Contains(foe.Data["formationId"], new object[] { "storm_eagle", "sting_chameleon", "flame_mammoth" });
            Walk(Vector2Int.right);
            Assert.Equal((9, 7), (foe.x, foe.y));

            // Meeting it opens its fight: a step more and it steps onto the player's next cell.
            Walk(Vector2Int.right);
            Walk(Vector2Int.up);
            Assert.True(Until(() => BattleController.Instance != null && BattleController.Instance.battleInProgress));
            Assert.Equal(foe.Data["formationId"], ExpeditionState.Instance.currentFormation);
            Assert.False(GameRun.Find("Field") != null);
            // While the fight goes on, the room it was met in doesn't count as cleared.
            GameRun.Frames(60);
            Assert.True(LuaEnvironment.Instance.CoreScript.Globals.Get("cleared_room").IsNil());
            // The party's turn is passed on DEF, and the foe falls outside it.
            Assert.True(GameRun.WaitForTurn());
            GameRun.Command("DEF");
            Assert.True(Until(() => !GameRun.PlayerTurn));
            foreach (var enemy in BattleController.Instance.enemyUnits.ToList()) BattleController.Instance.KillUnit(enemy);

            // The victory's pages are confirmed; the room is shown again with the player in it, the foe gone, and it
            // counts as cleared.
            Assert.True(Until(() => { KeyBindingManager.Instance.InjectPress(Action.Confirm);
                                      return !ScreenHost.IsOpen(GameScreen.Battle) && GameRun.Find("Field") != null; }));
            Assert.NotNull(GameRun.Find("Player"));
            Assert.DoesNotContain(FloorController.Instance.roomObjects, o => o.isFormation);
            Assert.True(Until(() => LuaEnvironment.Instance.CoreScript.Globals.Get("cleared_room").CastToNumber() == 0));
        }
        finally
        {
            core.Set("onRoomCleared", MoonSharp.Interpreter.DynValue.Nil);
            LuaEnvironment.Instance.CoreScript.Globals.Remove("cleared_room");
        }
    }

    [Fact]
    public void SpikesThatAreUpHurtThePartyTimedSpikesGoUpEveryOtherStepAndFoesWalkAroundSpikes()
    {
        StartRun();
        Console("loadroom elite_room");
        Assert.True(Until(() => FieldSceneLoader.Instance != null && FieldSceneLoader.Instance.IsReady));
        var foe = FloorController.Instance.roomObjects.Single(o => o.isFormation);
        LuaEnvironment.Instance.CoreScript.DoString(
            "SpawnFieldObject('timed_spikes', 7, 5, '', '', nil) SpawnFieldObject('spikes', 9, 7, '', '', nil)");
        var party = ExpeditionState.Instance.party.PartyMembers;
        var full = party.Select(m => m.CurrHP).ToList();

        // The first step lands on the timed spikes while they are down, and the foe, whose longer way is spiked,
        // comes on the other way; the second puts them up, and back on them each member loses a tenth of their
        // max HP.
        Walk(Vector2Int.right);
        Assert.Equal(full, party.Select(m => m.CurrHP).ToList());
        Assert.Equal((8, 8), (foe.x, foe.y));
        Walk(Vector2Int.left);
        Walk(Vector2Int.right);
        Assert.Equal(party.Select((m, i) => (float)Math.Floor(full[i] - (double)m.GetFinalStat("maxhp") / 10)),
                     party.Select(m => m.CurrHP));
    }

    [Fact]
    public void TheConsoleLoadfloorCommandOpensAFloorFromThePoolsItsRulesNameAndItsRoomsAreWalkedThrough()
    {
        StartRun();
        Console("loadfloor 2");

        // Two rooms from the dungeon pool, one from the fight pool and one exit, stitched into one map.
        Assert.True(Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Field"
                                && FloorController.Instance != null && FloorController.Instance.mapRooms.Count == 4
                                && FieldSceneLoader.Instance != null && FieldSceneLoader.Instance.IsReady));
        var floor = ExpeditionState.Instance.currentFloor;
        Assert.Equal(2, floor.roomIds.Count(r => r.StartsWith("dungeon_")));
        Assert.Contains("elite_room", floor.roomIds);
        Assert.Contains("recruit_exit", floor.roomIds);

        // The player walks, a cell a step, to the nearest cell of another room, past foes held still.
        Console("togglefieldmovement");
        var field = FloorController.Instance;
        var player = UnityEngine.Object.FindObjectOfType<RoomPlayerController>();
        Vector2Int Cell() => (Vector2Int)field.collisionTilemap.WorldToCell(player.transform.position);
        int start = field.GetRoomIndexFromMap(Cell());
        WalkTo(c => field.GetRoomIndexFromMap(c) != start
            && field.mapRooms.Any(r => new RectInt(r.x, r.y, r.width, r.height).Contains(c)));
        Assert.NotEqual(start, field.GetRoomIndexFromMap(Cell()));

        // Out through the exit room's door: the floor leads on to the recruit rooms, stitched with their exits,
        WalkOnto("exit");
        Assert.Equal("recruit_room", ExpeditionState.Instance.currentFloor.roomIds[0]);
        Assert.Equal(1, ExpeditionState.Instance.GetExpeditionVars("recruit_room_visits").Number);
        // whose doors lead on to the next floor.
        WalkOnto("exit");
        Assert.Equal(2, ExpeditionState.Instance.currentFloorNumber);
        Assert.DoesNotContain("recruit_room", ExpeditionState.Instance.currentFloor.roomIds);
    }

    [Fact]
    public void TheInnRoomsDoorOpensTheBarAndTheBarsDoorLeadsOnToTheNextFloor()
    {
        StartRun();
        Console("loadroom inn_room");
        Assert.True(Until(() => FieldSceneLoader.Instance != null && FieldSceneLoader.Instance.IsReady));

        WalkOnto("exit");
        Assert.NotNull(ExpeditionState.Instance.generatedMap);
        WalkOnto("bar_exit");
        Assert.Equal(1, ExpeditionState.Instance.currentFloorNumber);
        Assert.Equal("_stitched_floor", ExpeditionState.Instance.customEditorMap);
    }

    [Fact]
    public void WithStoryOnANewRunOpensWithTheOpeningSceneTheActCardAndTheNarratorAndTheBossSpeaks()
    {
        Story.ForceEnabled = true;
        try
        {
            GameRun.Boot();
            NewRun();
            Assert.True(Until(() => ScenePlayer.CurrentScene == "opening"));
            string title = null, subtitle = null;
            Assert.True(Until(() =>
            {
                if (ActTitleCard.IsUp) { title = ActTitleCard.Title; subtitle = ActTitleCard.Subtitle; }
                else KeyBindingManager.Instance.InjectPress(Action.Confirm);
                return title != null;
            }));
            Assert.Equal(("Act I", "Eden"), (title, subtitle));
            Assert.True(Until(() => Narrator.LastLineId == "run_start.first"));
            Assert.Contains("steps through the gate into Eden", Narrator.LastLine);

            Assert.True(Until(() => ScreenHost.IsFront(GameScreen.Map) && !ActTitleCard.IsUp && !ScenePlayer.IsPlaying));
            GameRun.Frames(30);
            ExpeditionState.Instance.CurrentAct = ExpeditionState.Instance.RunFinalAct;   // the last act's boss
            Console("battle king_slime");
            Assert.True(Until(() => BattleDialogue.Line == "Who wanders into my enclosure?"));
            Assert.True(Until(() => BattleController.Instance.battleInProgress && !BattleDialogue.IsOpen));
            foreach (var enemy in BattleController.Instance.enemyUnits.ToList()) BattleController.Instance.KillUnit(enemy);
            Assert.True(Until(() => BattleDialogue.Line == "The enclosure... is yours..."));
            // The fall ends the run, and the narrator says so.
            Assert.True(Until(() => { if (!GameOverWindow.IsShowing) KeyBindingManager.Instance.InjectPress(Action.Confirm);
                                      return Narrator.LastLineId == "run_won.first"; }));
        }
        finally { Story.ForceEnabled = null; }
    }

    [Fact]
    public void TwoScenesAskedForTogetherPlayOneAfterTheOtherAndLeaveTheMapFree()
    {
        StartRun();
        var played = new System.Collections.Generic.List<string>();
        ScenePlayer.Play("leaving_eden", () => played.Add("leaving_eden"));
        ScenePlayer.Play("ark_descends", () => played.Add("ark_descends"));
        Assert.Equal("leaving_eden", ScenePlayer.CurrentScene);

        // The second waits for the stage; once both are read through, the map takes the player again.
        Assert.True(Until(() => { KeyBindingManager.Instance.InjectPress(Action.Confirm);
                                  return played.Count == 2 && !ScenePlayer.IsPlaying; }));
        Assert.Equal(new[] { "leaving_eden", "ark_descends" }, played);
        Assert.False(Map.MapPlayerTracker.Instance.Locked);
    }

    [Fact]
    public void TheConsoleOpensOnItsKeyAndItsCommandsSetGoldGiveItemsRecruitHealAndOpenAnEvent()
    {
        StartRun();
        var run = ExpeditionState.Instance;
        Key(KeyCode.BackQuote);
        Assert.True(DebugConsole.Instance.isOpen && GameRun.Find("ConsolePanel") != null);

        Submit("givemoney 25");
        Assert.Equal(25, run.Gold);
        Submit("setmoney 40");
        Assert.Equal(40, run.Gold);
        Submit("giveitem consumable:potion 3");
        Assert.Equal(3, run.Inventory.GetAll().Single(s => s.itemId == "consumable:potion").count);
        Submit("addkeyitem old_key");
        Assert.True(run.HasKeyItem("old_key"));

        // The recruit joins one column right of the party, with its job unlocked.
        int column = run.party.PartyMembers.Max(m => m.Position.Column) + 1;
        Submit("recruit guardian");
        var recruit = run.party.PartyMembers.Last();
        Assert.Equal((2, "guardian", column), (run.party.PartyMembers.Count, recruit.currentJob.jobId, recruit.Position.Column));
        Assert.Contains(recruit.AvailableJobs, j => j.jobId == "guardian");

        Submit("partyhp1");
        Assert.All(run.party.PartyMembers, m => Assert.Equal(1, m.CurrHP));
        Submit("healparty");
        Assert.All(run.party.PartyMembers, m => Assert.Equal(Mathf.FloorToInt(m.GetFinalStat("maxhp")), m.CurrHP));

        // An event opens over the locked map; the console's key closes the console to play it.
        Submit("event rest_site");
        Key(KeyCode.BackQuote);
        Assert.False(DebugConsole.Instance.isOpen || GameRun.Find("ConsolePanel") != null);
        Assert.True(Map.MapPlayerTracker.Instance.Locked);
        Assert.True(Until(() => EventScreenController.Instance != null && EventScreenController.Instance.gameObject.activeInHierarchy));
    }

    [Fact]
    public void TheConsoleAnswersAnUnknownCommandAndABadAmountAndChangesNothing()
    {
        StartRun();
        Key(KeyCode.BackQuote);
        Submit("teleport home");
        Assert.EndsWith("Unknown command: teleport", ConsoleLog());
        Submit("givemoney lots");
        Assert.EndsWith("Invalid amount.", ConsoleLog());
        Assert.Equal(0, ExpeditionState.Instance.Gold);
    }

    // ---- as a player ----

    /// Presses a key on the next frame: the console reads its keys straight from the keyboard.
    static void Key(KeyCode key)
    {
        Input.PressedOnFrame[key] = Time.frameCount + 1;
        GameRun.Frames(1);
    }

    /// Types a line into the open console's input field and presses Return.
    static void Submit(string line)
    {
        GameRun.Frames(1);
        var field = DebugConsole.Instance.GetComponentInChildren<TMPro.TMP_InputField>();
        Assert.True(field.isFocused);
        field.text = line;
        Key(KeyCode.Return);
    }

    static string ConsoleLog() =>
        DebugConsole.Instance.GetComponentsInChildren<TMPro.TMP_Text>().Single(t => t.name == "Log").text;

    /// Holds the walk axes until the player has stepped one cell that way, and waits for the step to end (or for the
    /// field to go, when the step has opened a fight).
    static void Walk(Vector2Int d)
    {
        var field = FloorController.Instance;
        var player = UnityEngine.Object.FindObjectOfType<RoomPlayerController>();
        Vector2Int Cell() => (Vector2Int)field.collisionTilemap.WorldToCell(player.transform.position);
        Vector2Int to = Cell() + d;
        Input.HeldAxes["Horizontal"] = d.x;
        Input.HeldAxes["Vertical"] = d.y;
        Assert.True(Until(() => Cell() == to, 120), "stuck at " + Cell());
        Input.HeldAxes.Clear();
        Assert.True(Until(() => !player.isMoving || !player.gameObject.activeInHierarchy, 120));
    }

    /// Walks the player onto the room's object of that id and waits for the field it leads to.
    static void WalkOnto(string objectId)
    {
        var (field, loader) = (FloorController.Instance, FieldSceneLoader.Instance);
        WalkTo(c => field.roomObjects.Any(o => o.Header.Id == objectId && o.x == c.x && o.y == c.y));
        Assert.True(Until(() => FieldSceneLoader.Instance != loader && FieldSceneLoader.Instance != null
                                && FieldSceneLoader.Instance.IsReady));
    }

    /// Walks the player, a cell a step, to the nearest open cell that is the goal, around the room's other objects.
    static void WalkTo(Func<Vector2Int, bool> goal)
    {
        var field = FloorController.Instance;
        var player = UnityEngine.Object.FindObjectOfType<RoomPlayerController>();
        Vector2Int Cell() => (Vector2Int)field.collisionTilemap.WorldToCell(player.transform.position);
        bool Open(Vector2Int c) => field.groundTilemaps.Any(t => t.HasTile((Vector3Int)c))
            && !field.collisionTilemaps.Any(t => t.HasTile((Vector3Int)c)) && field.IsCellWalkable(c.x, c.y)
            && (goal(c) || !field.roomObjects.Any(o => o.x == c.x && o.y == c.y));
        var came = new Dictionary<Vector2Int, Vector2Int> { [Cell()] = Cell() };
        var todo = new Queue<Vector2Int>(new[] { Cell() });
        var path = new List<Vector2Int>();
        while (todo.Count > 0 && path.Count == 0)
        {
            Vector2Int c = todo.Dequeue();
            if (goal(c))
                for (; c != came[c]; c = came[c]) path.Insert(0, c);
            else
                foreach (var n in new[] { c + Vector2Int.up, c + Vector2Int.down, c + Vector2Int.left, c + Vector2Int.right })
                    if (!came.ContainsKey(n) && Open(n)) { came[n] = c; todo.Enqueue(n); }
        }
        Assert.NotEmpty(path);
        foreach (Vector2Int step in path)
            Walk(step - Cell());
    }
}
