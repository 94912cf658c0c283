using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Xunit;

/// The harness build (product ProgramHarness) run with -rjHarness, as the README says to run a
/// scenario; it is built once per test run, into a folder of its own.
public class HarnessTests
{
    static readonly Lazy<string> HarnessBuild = new Lazy<string>(Build);

    [Fact]
    public void SmokeScenarioPassesAndWritesItsResults()
    {
        var (code, results) = RunScenario(HarnessBuild.Value, "smoke");

        Assert.Equal(0, code);
        Assert.True((bool)results["passed"], results.ToString());
        Assert.Contains(results["steps"], s => (string)s["name"] == "party member's turn" && (bool)s["passed"]);
    }

    [Fact]
    public void UnknownScenarioFailsWithOneAndThePlainBuildRefusesWithThree()
    {
        var (code, results) = RunScenario(HarnessBuild.Value, "no_such_scenario");
        Assert.Equal(1, code);
        Assert.False((bool)results["passed"]);
        Assert.Contains("known: smoke,", (string)results["steps"][0]["detail"]);

        // The test's own folder holds the plain build: it never runs a scenario.
        Assert.Equal(3, RunScenario(AppContext.BaseDirectory, "smoke").code);
    }

    /// Run-flow scenarios: the pause menu over the level-up screens (PARTY opens the read-only
    /// field menu), the audio bars in Config.
    [Theory]
    [InlineData("victory_pause")]
    [InlineData("config_menu")]
    // Combat rules: a charge turns on whoever hits the enemy (the hit-taken hook), a charge at a
    // member who has jumped misses, a charge moves on when its target falls, a spell cast on the
    // whole party under instant enemy turns.
    [InlineData("saurian_hunt")]
    [InlineData("hidden_target_miss")]
    [InlineData("live_retarget")]
    [InlineData("party_wide_cast")]
    public void ScenarioPasses(string scenario)
    {
        var (code, results) = RunScenario(HarnessBuild.Value, scenario);
        Assert.True(code == 0, results?.ToString() ?? "no results");
    }

    static (int code, JObject results) RunScenario(string dir, string scenario)
    {
        string work = Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(dir, "Game.dll"), "-rjHarness", scenario,
                     "-rjHarnessOut", Path.Combine(work, "out"), "-rjDataDir", Path.Combine(work, "saves") })
            info.ArgumentList.Add(a);
        info.Environment["XDG_CONFIG_HOME"] = work;
        int code = Run(info, 300);
        string results = Path.Combine(work, "out", "results.json");
        return (code, File.Exists(results) ? JObject.Parse(File.ReadAllText(results)) : null);
    }

    static string Build()
    {
        string output = Path.Combine(Path.GetTempPath(), "game-tests", "harness-" + Path.GetRandomFileName());
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "build", Path.Combine(RepoRoot(), "src", "Game.csproj"), "-p:Product=ProgramHarness",
                     "-o", output, "--artifacts-path", Path.Combine(output, "artifacts") })
            info.ArgumentList.Add(a);
        Assert.Equal(0, Run(info, 900));
        return output;
    }

    static string RepoRoot([CallerFilePath] string self = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self), "..", ".."));

    static int Run(ProcessStartInfo info, int seconds)
    {
        using var process = Process.Start(info);
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!process.WaitForExit(seconds * 1000))
        {
            process.Kill(true);
            Assert.Fail($"{info.FileName} {string.Join(' ', info.ArgumentList)} still running after {seconds}s");
        }
        return process.ExitCode;
    }
}
