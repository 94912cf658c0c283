using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class RunTests
{
    readonly ITestOutputHelper output;
    public RunTests(ITestOutputHelper output) { this.output = output; }

    [Fact]
    public void Scratch()
    {
        var errors = new List<string>();
        Application.logMessageReceived += (msg, trace, type) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(msg); };
        GameRun.Boot();
        output.WriteLine("TutorialDue=" + MetaProgression.TutorialDue + " CanChoose=" + MetaProgression.CanChooseLeader);
        GameRun.Click("NewRunButton");
        GameRun.Frames(5);
        output.WriteLine("leader open=" + LeaderPicker.IsOpen + " asc=" + AscensionPicker.IsOpen);
        GameRun.Click("Level0");
        GameRun.Frames(600);
        output.WriteLine("map front=" + ScreenHost.IsFront(GameScreen.Map) + " view=" + (Map.MapView.Instance != null));
        if (Map.MapView.Instance != null) output.WriteLine("nodes=" + Map.MapView.Instance.MapNodes.Count);
        var st = ExpeditionState.Instance;
        output.WriteLine("seed=" + st?.seed + " map=" + (st?.currentSlayMap != null) + " save=" + RunSaveService.HasSave());
        var tracker = Map.MapPlayerTracker.Instance;
        output.WriteLine("tracker=" + (tracker != null) + " locked=" + tracker?.Locked);
        if (Map.MapView.Instance != null) foreach (var n in Map.MapView.Instance.MapNodes) output.WriteLine(n.name + " sel=" + tracker?.CanSelectNode(n) + " active=" + n.gameObject.activeInHierarchy);
        var pick = Map.MapView.Instance.MapNodes.First(n => tracker.CanSelectNode(n));
        GameRun.Click(pick.gameObject);
        GameRun.Frames(600);
        output.WriteLine("path=" + string.Join(";", st.currentSlayMap.path) + " floor=" + st.currentFloorNumber + " screens=" + ScreenHost.Describe() + " battlefront=" + ScreenHost.IsFront(GameScreen.Battle) + " formation=" + st.currentFormation);
        var savedMap = RunSaveService.Load()?.ToString();
        output.WriteLine("hasSave=" + RunSaveService.HasSave());
        foreach (var e in errors.Take(30)) output.WriteLine("ERR " + e);
    }
}
