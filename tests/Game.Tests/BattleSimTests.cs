using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The batch battle simulation: the runner that -rjBattleSim starts plays its fights with the random
/// policy and writes one CSV row a fight.
/// </summary>
public class BattleSimTests
{
    [Fact]
    public void ASeededBatchRunPlaysItsFightsAndWritesARowForEach()
    {
        GameRun.Boot();
        string csv = Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName(), "sim.csv");
        // As -rjBattleSim 3 -rjBattleSimSeed 7 -rjBattleSimOut <csv> sets it up, minus the quit.
        var runner = new GameObject("HeadlessBattleRunner").AddComponent<HeadlessBattleRunner>();
        runner.battleCount = 3;
        runner.useFixedSeed = true;
        runner.seedValue = 7;
        runner.outputPath = csv;

        Assert.True(GameRun.Until(() => runner.IsDone, 200000));
        string[] rows = File.ReadAllLines(csv);
        Assert.Equal("battle,victory,formation,survivors,party_hp_fraction,real_seconds", rows[0]);
        Assert.Equal(3, rows.Length - 1);
        // The party acts: a fight is won with members standing.
        Assert.Contains(rows.Skip(1), r => r.Split(',')[1] == "True" && int.Parse(r.Split(',')[3]) > 0);
        Assert.All(runner.Results, r => Assert.Equal(r.Victory, r.SurvivingPlayers > 0));
    }

    [Fact]
    public void TheBatchRunsPartyComesWithTheLevelsAndJobLevelsOfItsFloors()
    {
        GameRun.Boot();
        var runner = new GameObject("HeadlessBattleRunner").AddComponent<HeadlessBattleRunner>();
        runner.battleCount = 1;
        runner.useFixedSeed = true;
        runner.seedValue = 7;

        // The first fight has begun with the floor-nine party and nothing won yet.
        Assert.True(GameRun.Until(() => BattleController.Instance != null && BattleController.Instance.battleInProgress));
        var members = ExpeditionState.Instance.party.PartyMembers;
        Assert.Equal(4, members.Count);
        Assert.All(members, m => Assert.True(m.Level > 1 && m.currentJob.jobLevel > 1,
            $"{m.Name}: level {m.Level}, job level {m.currentJob.jobLevel}"));
    }
}
