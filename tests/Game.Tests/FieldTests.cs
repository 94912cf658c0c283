using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class FieldTests
{
    readonly ITestOutputHelper log;
    public FieldTests(ITestOutputHelper log) { this.log = log; }

    [Fact]
    public void EventChoiceRunsItsLuaAndClosesBackToTheMap()
    {
        StartRun();
        var state = ExpeditionState.Instance;
        int gold = state.Gold;
        bool closed = false;

        EventScreenController.Show("shrine", () => closed = true);
        GameRun.Frames(60);
        var options = Options();
        log.WriteLine("options " + string.Join("|", options.Select(o => o.name + ":" + o.GetComponentInChildren<TMPro.TMP_Text>()?.text)));
        GameRun.Click(options[0].Button.gameObject);
        for (int i = 0; i < 10 && !closed; i++)
        {
            GameRun.Frames(30);
            var more = Options();
            log.WriteLine($"{i} gold={state.Gold} closed={closed} opts={more.Length}");
            if (more.Length > 0) GameRun.Click(more[0].Button.gameObject);
        }

        Assert.Equal(gold + 10, state.Gold);
        Assert.True(closed);
        Assert.True(ScreenHost.IsFront(GameScreen.Map));
    }

    static EventOptionEntry[] Options() =>
        Object.FindObjectsByType<EventOptionEntry>(FindObjectsSortMode.None).Where(e => e.gameObject.activeInHierarchy).ToArray();

    static void StartRun()
    {
        GameRun.Boot();
        GameRun.Click("NewRunButton");
        GameRun.Frames(2);
        GameRun.Click("Level0");
        GameRun.Frames(60);
        Assert.True(ScreenHost.IsFront(GameScreen.Map));
    }
}
