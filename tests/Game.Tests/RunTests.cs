/*
 * Runs the game through GameRun and checks a run from start to finish. The tests cover the map
 * through a step, Save and Quit and Continue, the generator's determinism and layout rules,
 * settings loaded from files, the independence and restore of seeded random streams, database
 * lookups for every shipped JSON file, and a full autoplayed run. They read the singletons the run
 * creates, such as ExpeditionState, MapView, MapPlayerTracker and BattleController. The helpers
 * below win a fight through AutoBattle and Confirm presses, choose map nodes by what is reachable
 * from them, and read the field menu's highlight by reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Map;
using UnityEngine;
using Xunit;

/// <summary>The run: settings and seeded streams, the map from New Run to Save and Quit and Continue, and a whole run to its end.</summary>
public class RunTests
{

    [Fact]
    public void NewRunOpensTheMapAStepEntersTheNodeAndContinueAfterSaveAndQuitBringsTheRunBack()
    {
        GameRun.StartRun();

        Assert.True(ScreenHost.IsFront(GameScreen.Map));
        Map.Map map = ExpeditionState.Instance.currentSlayMap;
        // A fresh run has entered no node yet, and every node has exactly one view.
        Assert.Empty(map.path);
        Assert.Equal(map.nodes.Count, MapView.Instance.MapNodes.Count);

        // Layer 0 of the shipped config is all fights, and only layer 0 can be picked first.
        var tracker = MapPlayerTracker.Instance;
        List<MapNode> open = MapView.Instance.MapNodes.Where(tracker.CanSelectNode).ToList();
        Assert.NotEmpty(open);
        Assert.All(open, n => Assert.Equal(0, n.Node.point.y));
        MapNode first = open[0];
        GameRun.Click(first.gameObject);
        // 120 frames give the step time to move from the map into the battle screen.
        GameRun.Frames(120);

        // The path holds exactly the one point entered.
        Assert.Equal(new[] { first.Node.point }, map.path);
        Assert.True(ScreenHost.IsFront(GameScreen.Battle));
        Assert.False(string.IsNullOrEmpty(ExpeditionState.Instance.currentFormation));

        WinTheFightAndReturnToMap();
        GameRun.Frames(30);
        // Positions, types, seed and gold are snapshotted so the reloaded run can be compared with
        // them after Continue.
        var points = map.nodes.Select(n => (n.point, n.nodeType)).ToList();
        string seed = ExpeditionState.Instance.seed;
        int gold = ExpeditionState.Instance.Gold;

        // The party menu's Exit, confirmed, saves the run and returns to the title; Continue reads that save.
        GameRun.Press(KeyBindingManager.GameAction.FieldMenu, 30);
        // At most 12 presses. Highlighted gives null until the menu's cursor exists, so the loop
        // keeps pressing until the highlight is named "Exit".
        for (int i = 0; i < 12 && Highlighted() != "Exit"; i++) GameRun.Press(KeyBindingManager.GameAction.NavigateDown);
        Assert.Equal("Exit", Highlighted());
        GameRun.Press(KeyBindingManager.GameAction.Confirm);          // armed
        // The second Confirm carries out the armed Exit.
        GameRun.Press(KeyBindingManager.GameAction.Confirm);
        Assert.True(GameRun.Until(() => ScreenHost.IsFront(GameScreen.Title)));
        GameRun.Click("Continue");
        // The tracker is waited for as well as the Map screen, because the checks below read
        // MapPlayerTracker.Instance.
        Assert.True(GameRun.Until(() => ScreenHost.IsFront(GameScreen.Map) && MapPlayerTracker.Instance != null));
        GameRun.Frames(60);

        // The seed and gold are compared together as one tuple, so a mismatch shows both values.
        Assert.Equal((seed, gold), (ExpeditionState.Instance.seed, ExpeditionState.Instance.Gold));
        Map.Map back = ExpeditionState.Instance.currentSlayMap;
        Assert.Equal(points, back.nodes.Select(n => (n.point, n.nodeType)).ToList());
        Assert.Equal(new[] { first.Node.point }, back.path);
        // Play goes on from the node stood on: its links are what can be picked now.
        Assert.Equal(first.Node.outgoing.OrderBy(p => p.x),
            MapView.Instance.MapNodes.Where(MapPlayerTracker.Instance.CanSelectNode).Select(n => n.Node.point).OrderBy(p => p.x));
    }

    [Fact]
    public void TheSameSeedGivesTheSameMapAndTheGeneratorKeepsItsRules()
    {
        GameRun.StartRun();
        MapConfig shipped = MapRules.LoadConfig();
        // Each node becomes its point, its type, ">" and its outgoing points, joined with ";" in
        // node order, so equal strings mean the same layout, types and links.
        string Shape(Map.Map m) => string.Join(";", m.nodes.Select(n => $"{n.point}{n.nodeType}>{string.Join(",", n.outgoing)}"));

        Assert.Equal(Shape(MapManager.GenerateForRun(shipped, "seed-a", 1)), Shape(MapManager.GenerateForRun(shipped, "seed-a", 1)));
        // Only the seed differs between these two calls, so it alone must change the shape.
        Assert.NotEqual(Shape(MapManager.GenerateForRun(shipped, "seed-a", 1)), Shape(MapManager.GenerateForRun(shipped, "seed-b", 1)));

        MapConfig config = ScriptableObject.CreateInstance<MapConfig>();
        config.name = "rules";
        config.numOfStartingNodes = new IntMinMax { min = 2, max = 3 };
        config.numOfPreBossNodes = new IntMinMax { min = 2, max = 2 };
        config.extraPaths = 2;
        // Seven layers: 0 to 5 are minor fights and layer 6 is the boss.
        config.layers = Enumerable.Range(0, 7).Select(i => new MapLayer { nodeType = i == 6 ? NodeType.Boss : NodeType.MinorEnemy }).ToList();
        config.rules = new MapGenerationRules
        {
            enableAdvancedNodeRules = true, forceFirstLayerMinorEnemy = true, forcePreBossRestSite = true,
            eliteBaseChance = 1f, eliteMinLayer = 1, maxElitesPerMap = 1, exactStoresPerMap = 2, exactTreasuresPerMap = -1,
            exactRecruitsPerMap = -1,
        };
        // Thirty seeds, "rules0" to "rules29", each checked against the same rules.
        for (int i = 0; i < 30; i++)
        {
            Map.Map map = MapManager.GenerateForRun(config, "rules" + i, 1);
            List<Node> Layer(int y) => map.nodes.Where(n => n.point.y == y).ToList();
            // The layer count must stay within numOfStartingNodes, 2 to 3.
            Assert.InRange(Layer(0).Count, 2, 3);
            Assert.All(Layer(0), n => Assert.Equal(NodeType.MinorEnemy, n.nodeType));
            // Layer 5 is the one just before the boss layer, so forcePreBossRestSite should make
            // all of it rest sites.
            Assert.All(Layer(5), n => Assert.Equal(NodeType.RestSite, n.nodeType));
            Assert.Equal(2, map.nodes.Count(n => n.nodeType == NodeType.Store));
            // With eliteBaseChance at 1 and maxElitesPerMap at 1, exactly one elite is expected.
            Assert.Equal(1, map.nodes.Count(n => n.nodeType == NodeType.EliteEnemy));
            Node boss = Assert.Single(map.nodes, n => n.nodeType == NodeType.Boss);
            Assert.Equal(6, boss.point.y);
            // Every node lies on a route: reached from the first layer, one column at most per step,
            // and on to the boss.
            foreach (Node node in map.nodes)
            {
                // A node is reached if it lies on layer 0 or has at least one incoming link.
                Assert.True(node.point.y == 0 || node.incoming.Count > 0, $"{node.point} is reached");
                Assert.True(Map.Map.IsHostileRouteEnd(node), $"{node.point} leads on");
                // Any link from a node other than the boss must go either straight to the boss or
                // to the next layer at most one column sideways; for example, (2,3) may lead to
                // (1,4), (2,4) or (3,4).
                if (node != boss)
                    Assert.All(node.outgoing, p => Assert.True(p == boss.point || (p.y == node.point.y + 1 && Mathf.Abs(p.x - node.point.x) <= 1)));
            }
        }
    }


    [Fact]
    public void TheGameStartsWithItsSettingsFromTheirFiles()
    {
        GameRun.Boot();

        MasterSettings settings = MasterSettings.Instance;
        Assert.NotNull(settings);
        // The optional sections exist only when read from their files.
        Assert.Equal(5, settings.lootSettings.tiers.Count);
        Assert.NotNull(settings.sigilDraws);
        Assert.Equal(6, settings.gameBalance.Leveling.jobMasteryLevel);
    }

    [Fact]
    public void ASeededStreamRepeatsForItsSeedAndIgnoresTheOthers()
    {
        // Draws n values in [0, 1000) from the Loot stream only.
        List<int> Draws(int n) => Enumerable.Range(0, n).Select(_ => ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Loot, 0, 1000)).ToList();

        ExpeditionRNG.Initialize("run-1");
        List<int> first = Draws(8);
        ExpeditionRNG.Initialize("run-1");
        // Draws from the Combat and Visual streams between the two Loot series must not shift the
        // Loot stream, so the second eight Loot values match the first.
        ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, 1000);
        ExpeditionRNG.NextFloat(ExpeditionRNG.RNGType.Visual);
        Assert.Equal(first, Draws(8));

        ExpeditionRNG.Initialize("run-2");
        Assert.NotEqual(first, Draws(8));

        // A save keeps each stream's place: restored, the stream goes on where it stood.
        ExpeditionRNG.Initialize("run-1");
        // Three draws are used up, then the indices are saved. After re-initialising and restoring
        // them, the next five draws must equal first[3] to first[7].
        Draws(3);
        var saved = ExpeditionRNG.GetCallIndices();
        ExpeditionRNG.Initialize("run-1");
        ExpeditionRNG.RestoreCallIndices(saved);
        Assert.Equal(first.Skip(3), Draws(5));
    }


    [Fact]
    public void TheDatabasesHoldEveryShippedFile()
    {
        GameRun.StartRun();

        GameDatabase db = GameDatabase.Instance;
        // Keys are folders under StreamingAssets/Data. Each JSON file's name without its extension
        // must resolve through the lookup for its folder.
        var lookups = new Dictionary<string, System.Func<string, object>>
        {
            ["Actions"] = db.GetAction, ["Enemies"] = db.GetEnemy, ["Events"] = db.GetEvent, ["Formations"] = db.GetFormation,
            ["Items/Consumables"] = db.GetConsumable, ["Jobs"] = db.GetJob, ["Passives"] = db.GetPassive,
            ["Statuses"] = db.GetStatus, ["Rooms"] = db.GetRoom,
        };
        foreach (var (folder, lookup) in lookups)
        {
            string[] files = Directory.GetFiles(Path.Combine(Application.streamingAssetsPath, "Data", folder), "*.json");
            Assert.NotEmpty(files);
            // The file path is the failure message, so a failing check names the file it could not
            // find.
            Assert.All(files, f => Assert.True(lookup(Path.GetFileNameWithoutExtension(f)) != null, f));
        }
    }

    [Fact]
    public void ANewRunFromTheTitleGoesThroughEveryKindOfNodeToTheEndOfTheRun()
    {
        var errors = new List<string>();
        GameRun.StartRun(errors, GameRun.Seed);   // a drawn seed may lose a fight or lack a shop
        AutoBattle.Set(true);

        var entered = new List<NodeType>();
        bool attackLanded = false;
        int offersShown = 0;
        KeyBindingManager keys = KeyBindingManager.Instance;
        // At most 4000 steps; the loop ends as soon as the game-over window shows. Each step
        // handles one situation and steps frames.
        for (int step = 0; step < 4000 && !GameOverWindow.IsShowing; step++)
        {
            var tracker = MapPlayerTracker.Instance;
            // A node is picked only when the map is in front, the tracker exists, is not locked
            // and allows a selection.
            if (ScreenHost.IsFront(GameScreen.Map) && tracker != null && !tracker.Locked && tracker.IsSelectable())
            {
                MapNode next = PickTowardsUnseen(tracker, entered);
                // The kind is recorded before the click, so entered lists the nodes in the order
                // they were chosen.
                entered.Add(next.Node.nodeType);
                GameRun.Click(next.gameObject);
                GameRun.Frames(120);
                continue;
            }
            BattleController battle = BattleController.Instance;
            if (battle != null && battle.battleInProgress)
            {
                // The party's Attack, a Lua action, runs its onExecute on an enemy.
                attackLanded |= battle.enemyUnits.Any(e => e.CurrHP < e.MaxHP);
                GameRun.Frames(30);
                continue;
            }
            if (SlayRecruitSceneTransition.Instance != null && SlayRecruitSceneTransition.Instance.InTransition)
            {
                GameRun.Frames(10);
                continue;
            }
            // Records the largest number of recruit menus seen at once that hold an offer.
            if (ScreenHost.IsFront(GameScreen.Recruit))
                offersShown = Mathf.Max(offersShown, Object.FindObjectsOfType<RecruitSlayMenu>().Count(m => m.CurrentRecruit != null));
            // Events, the shop, the recruits and victory screens: take what is offered, or back out.
            keys.InjectPress(step % 5 == 4 ? KeyBindingManager.GameAction.Cancel : KeyBindingManager.GameAction.Confirm);
            // The press just made is Cancel on every fifth step (4, 9, 14, …) and Confirm on the
            // others, so screens that Confirm alone cannot leave are still left.
            GameRun.Frames(20);
        }

        // The message lists the kinds entered, which shows how far the run got.
        Assert.True(GameOverWindow.IsShowing, "the run ends: " + string.Join(",", entered));
        Assert.True(attackLanded);
        // Each of these kinds must have been entered at least once.
        foreach (var kind in new[] { NodeType.MinorEnemy, NodeType.RestSite, NodeType.Store, NodeType.Recruit, NodeType.Boss })
            Assert.Contains(kind, entered);
        // The boss must be the last node entered, so the run ended at the boss.
        Assert.Equal(NodeType.Boss, entered.Last());
        // Each offer has its own card, and one was taken.
        Assert.Equal(Mathf.Min(2, RecruitOffers.Count), offersShown);
        Assert.True(ExpeditionState.Instance.party.PartyMembers.Count > 1, "a member was recruited");
        GameRun.Frames(60);
        GameRun.Click("MainMenuButton");
        GameRun.Frames(120);
        Assert.True(ScreenHost.IsFront(GameScreen.Title));
        // Once the run has ended and the title is back, no run save may remain.
        Assert.False(RunSaveService.HasSave());
        // The list handed to StartRun must still be empty when the run is over.
        Assert.Empty(errors);
    }

    // ---------------------------------------------------------------- helpers

    static void WinTheFightAndReturnToMap()
    {
        AutoBattle.Set(true);
        // At most 200 rounds of 20 frames, stopping once the map is in front. A game over fails at
        // once with a message.
        for (int i = 0; i < 200 && !ScreenHost.IsFront(GameScreen.Map); i++)
        {
            Assert.False(GameOverWindow.IsShowing, "the fight was lost");
            // Confirm is pressed only when no battle is in progress, to move past the screens that
            // come after the fight.
            if (BattleController.Instance == null || !BattleController.Instance.battleInProgress)
                KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.Confirm);
            GameRun.Frames(20);
        }
        // AutoBattle is switched off again, so later fights in the test are not played
        // automatically.
        AutoBattle.Set(false);
        Assert.True(ScreenHost.IsFront(GameScreen.Map));
    }

    /// The pickable node that leads to the most kinds of node not yet entered, a shop above all.
    static MapNode PickTowardsUnseen(MapPlayerTracker tracker, List<NodeType> entered)
    {
        Map.Map map = ExpeditionState.Instance.currentSlayMap;
        // Walks every node reachable from `from` along outgoing links, including `from` itself,
        // with a stack. A node reached by several routes is visited again, which the set absorbs.
        int Unseen(Node from)
        {
            var kinds = new HashSet<NodeType>();
            var todo = new Stack<Node>(new[] { from });
            while (todo.Count > 0)
            {
                Node n = todo.Pop();
                if (!entered.Contains(n.nodeType)) kinds.Add(n.nodeType);
                foreach (Vector2Int p in n.outgoing) todo.Push(map.GetNode(p));
            }
            // A reachable Store adds 10, so it outweighs any count of other kinds: unseen Store
            // and Recruit score 12, while three unseen kinds without a store score 3. Candidates
            // must be selectable and not already on the path, and First throws if none remains.
            return kinds.Count + (kinds.Contains(NodeType.Store) ? 10 : 0);
        }
        // The shop stood on can be reopened; the walk goes on instead.
        return MapView.Instance.MapNodes.Where(n => tracker.CanSelectNode(n) && !map.path.Contains(n.Node.point))
            .OrderByDescending(n => Unseen(n.Node)).First();
    }

    /// <summary>
    /// Reads FieldMenu's private cursorNavigator field by reflection. The result is null if the
    /// field holds no FieldCursorNavigator or the highlight is not a Component; otherwise it is the
    /// highlighted object's name.
    /// </summary>
    static string Highlighted() =>
        ((typeof(FieldMenu).GetField("cursorNavigator", System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic).GetValue(FieldMenu.Instance) as FieldCursorNavigator)
            ?.CurrentHighlight as Component)?.name;
}
