using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class BattleTests
{
    readonly ITestOutputHelper log;
    public BattleTests(ITestOutputHelper log) { this.log = log; }

    [Fact]
    public void Explore()
    {
        GameRun.Boot();
        log.WriteLine($"btn={GameRun.Find("NewRunButton") != null} cur={StartScreen.Current != null} tut={MetaProgression.TutorialDue} lead={MetaProgression.CanChooseLeader}");
        GameRun.Click("NewRunButton");
        log.WriteLine($"open={NewRunFlow.IsOpen} host={Object.FindObjectOfType<RunLauncherHost>() != null} dev={DevTools.Enabled}");
        GameRun.Frames(2);
        GameRun.Click("Level0");
        log.WriteLine($"open={NewRunFlow.IsOpen} host={Object.FindObjectOfType<RunLauncherHost>() != null}");
        for (int i = 0; i < 10; i++)
        {
            GameRun.Frames(30);
            log.WriteLine($"{i}: map={ScreenHost.IsFront(GameScreen.Map)} ready={HarnessFlows.MapReady()} fm={HarnessFlows.FieldMenuOpen()} leader={LeaderPicker.IsOpen}");
        }
        var kb = KeyBindingManager.Instance;
        kb.InjectPress(KeyBindingManager.GameAction.FieldMenu); GameRun.Frames(30);
        log.WriteLine($"fm={HarnessFlows.FieldMenuOpen()} locked={Map.MapPlayerTracker.Instance?.Locked}");
        var bottom = Map.MapView.Instance.MapNodes.Where(n => n.Node.point.y == 0 && n.Node.nodeType == Map.NodeType.MinorEnemy).OrderBy(n => n.Node.point.x).FirstOrDefault();
        log.WriteLine("bottom " + (bottom == null ? "null" : bottom.Node.point.ToString()) + " form=" + ExpeditionState.Instance.currentFormation);
        Map.MapPlayerTracker.Instance.SelectNode(bottom);
        int turns = 0;
        for (int f = 0; f < 20000 && turns < 40; f++)
        {
            GameRun.Frames(1);
            var bc = BattleController.Instance;
            if (bc != null && !bc.battleInProgress && BattleSceneLoader.IsStarted) { log.WriteLine("over at " + f); break; }
            if (!HarnessFlows.IsPlayerTurn()) continue;
            turns++;
            log.WriteLine($"f{f} turn {bc.currentUnit.UnitName} hover={Hover()} enemies=" + string.Join(",", bc.enemyUnits.Select(e => e.UnitName + ":" + e.CurrHP)) + " party=" + string.Join(",", bc.playerUnits.Select(e => e.UnitName + ":" + e.CurrHP)));
            for (int k = 0; k < 8 && Hover() != "ATTACK"; k++) { kb.InjectPress(KeyBindingManager.GameAction.NavigateDown); GameRun.Frames(4); }
            kb.InjectPress(KeyBindingManager.GameAction.Confirm); GameRun.Frames(10);
            log.WriteLine($" after attack: targeting={bc.IsTargetSelecting} hover={Hover()}");
            kb.InjectPress(KeyBindingManager.GameAction.Confirm); GameRun.Frames(10);
        }
        log.WriteLine($"front battle={ScreenHost.IsFront(GameScreen.Battle)} map={ScreenHost.IsFront(GameScreen.Map)} victory={BattleView.Instance?.IsVictoryScreenShowing}");
    }

    static string Hover()
    {
        var hover = BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour;
        if (hover == null) return null;
        var label = hover.GetComponentInChildren<TMPro.TMP_Text>();
        return label != null ? label.text.Trim().ToUpperInvariant() : hover.gameObject.name.ToUpperInvariant();
    }
}
