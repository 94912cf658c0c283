using System.Collections.Generic;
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
        var runner = SeededRunner(3);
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
        var runner = SeededRunner(1);

        // The first fight has begun with the floor-nine party and nothing won yet.
        Assert.True(GameRun.Until(() => BattleController.Instance != null && BattleController.Instance.battleInProgress));
        var members = ExpeditionState.Instance.party.PartyMembers;
        Assert.Equal(4, members.Count);
        Assert.All(members, m => Assert.True(m.Level > 1 && m.currentJob.jobLevel > 1,
            $"{m.Name}: level {m.Level}, job level {m.currentJob.jobLevel}"));
    }

    [Fact]
    public void ABatchFightBurstsTheCorpseOnTheFieldWithCorpseExplosionAndEnds()
    {
        GameRun.Boot();
        // The singletons the runner stands up, on a seeded run's streams: the same party, jobs and
        // sigils each time, and the same fight.
        ScreenHost.EnsurePersistentData();
        ExpeditionRNG.Initialize("corpse-explosion");
        var runner = SeededRunner(1);
        Assert.True(GameRun.Until(() => BattleController.Instance != null && BattleController.Instance.battleInProgress));

        // One member falls and lies there; the others know Corpse Explosion, castable only while a
        // corpse lies and aimed only at one. The policy picks it and aims it at the body.
        GameRun.Console("killmember 0");
        var bursts = BattleController.Instance.playerUnits.Where(p => p.IsAlive())
            .Select(p => p.GetOrCreateActionInstance("corpse_explosion")).ToList();
        Assert.True(GameRun.Until(() => runner.IsDone, 100000));
        Assert.Contains(bursts, a => a.castsThisBattle > 0);
    }

    [Fact]
    public void AJumpAtTheJumperHimselfComesDownInTheSimAsOnFrames()
    {
        // Jump takes its status off without waiting and lands at once: on frames the removal's
        // empty hook costs it a frame, so the jumper is still up out of reach as he comes down.
        GameRun.StartRun(seed: GameRun.Seed);
        GameRun.EnterFirstFight();
        var landings = new List<string>();
        try
        {
            foreach (bool sim in new[] { false, true })
            {
                Assert.True(GameRun.WaitForTurn());
                BattleSim.Active = sim;
                var bc = BattleController.Instance;
                var hero = bc.currentUnit;
                int logged = BattleLog.Entries.Count;
                bc.BeginActionSelection(hero.GetOrCreateActionInstance("jump"));
                GameRun.Frames(5);
                bc.ConfirmSelectedTarget(hero);
                List<string> Since() => BattleLog.Entries.Skip(logged)
                    .Select(e => AgentDescribe.Plain(e.Text)).ToList();
                Assert.True(GameRun.Until(() => Since().Any(l => l.EndsWith("unleashes Jump"))));
                GameRun.Frames(10);
                landings.Add(string.Join(" / ", Since().SkipWhile(l => !l.EndsWith("unleashes Jump")).Take(3)));
            }
        }
        finally
        {
            BattleSim.Active = false;
            BattleSim.Clear();
        }
        Assert.Equal(landings[0], landings[1]);
    }

    /// A batch runner on seed 7, as -rjBattleSim <battles> -rjBattleSimSeed 7 sets it up.
    static HeadlessBattleRunner SeededRunner(int battles)
    {
        var runner = new GameObject("HeadlessBattleRunner").AddComponent<HeadlessBattleRunner>();
        runner.battleCount = battles;
        runner.useFixedSeed = true;
        runner.seedValue = 7;
        return runner;
    }
}
