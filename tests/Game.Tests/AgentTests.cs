using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

/// The built program started with -rjAgent stdio, driven as an agent client drives it: one JSON
/// request a line on its standard input, replies read off standard output by their mark.
public class AgentTests
{
    [Fact]
    public void StdioSessionPlaysARunAndAnswersErrors()
    {
        var game = Start("-rjAgent", "stdio");
        try
        {
            Assert.Equal("title", Send(game, "{\"cmd\":\"observe\"}")["obs"]["phase"]);

            var run = Send(game, "{\"cmd\":\"new_run\",\"seed\":\"agent-test\"}");
            Assert.Equal("map", run["obs"]["phase"]);
            Assert.Equal("agent-test", run["obs"]["state"]["run"]["seed"]);

            // The first node of a run is a fight: its first action (Attack) asks for a target.
            var fight = Act(game, run, "1");
            Assert.Equal("battle", fight["obs"]["phase"]);
            var aim = Act(game, fight, "1");
            Assert.Equal("target", aim["obs"]["phase"]);
            var next = Act(game, aim, "1");
            Assert.True((bool)next["ok"]);
            Assert.Contains((string)next["obs"]["phase"], new[] { "battle", "target", "level_up", "map" });

            var bad = Send(game, "{not json");
            Assert.False((bool)bad["ok"]);
            Assert.StartsWith("bad JSON", (string)bad["error"]);

            var unknown = Send(game, "{\"cmd\":\"dance\"}");
            Assert.False((bool)unknown["ok"]);
            Assert.StartsWith("unknown cmd 'dance'", (string)unknown["error"]);

            Assert.True((bool)Send(game, "{\"cmd\":\"quit\"}")["ok"]);
            Assert.True(game.WaitForExit(30000));
            Assert.Equal(0, game.ExitCode);
        }
        finally { if (!game.HasExited) game.Kill(); }
    }

    static JObject Act(Process game, JObject at, string option) =>
        Send(game, $"{{\"cmd\":\"act\",\"decision\":{at["obs"]["decision"]},\"option\":\"{option}\"}}");

    /// Writes one request line and returns the next marked reply, other output passed over.
    static JObject Send(Process game, string line)
    {
        game.StandardInput.WriteLine(line);
        game.StandardInput.Flush();
        while (true)
        {
            var read = game.StandardOutput.ReadLineAsync();
            Assert.True(read.Wait(TimeSpan.FromSeconds(120)), "no reply to " + line);
            Assert.NotNull(read.Result);
            if (read.Result.StartsWith("@rjagent ")) return JObject.Parse(read.Result.Substring(9));
        }
    }

    /// The program from the test's output folder, with its saves in a fresh folder.
    static Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Game.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        string home = Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
        info.Environment["XDG_CONFIG_HOME"] = home;
        info.ArgumentList.Add("-rjAgentOut");
        info.ArgumentList.Add(Path.Combine(home, "agent"));
        var game = Process.Start(info);
        game.ErrorDataReceived += (_, _) => { };
        game.BeginErrorReadLine();
        return game;
    }
}
