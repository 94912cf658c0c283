/*
 * Harness scenarios that start a seeded run, give it a party built through floor 4, enter a fight
 * and photograph its HD-2D backdrop. Run swaps every backdrop file with a given prefix onto one
 * fight in turn. It checks each one's look id, whether its foreground sorts above the unit
 * sprites, and which way the foreground shifts under lean. Fights plays a list of formations one
 * after another, checks each fight is on its formation's own backdrop, and shoots four lean and
 * zoom poses before winning and moving on. Both turn off drift and experimental art first, and
 * clear the static lean and zoom overrides in finally blocks. Every step stops as soon as
 * ctx.Passed turns false.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

/// Shows the battle backdrops in a live fight and checks each one's look,
/// foreground and lean, taking a screenshot of every step.
public static class HarnessEdenBackdrops
{
    /// <summary>
    /// One seed, shared by every run these scenarios start.
    /// </summary>
    const string Seed = "harness-seed-1";
    const string Formation = "shaman_goblin_bats";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // A null filter shows every eden_ backdrop, all in the same fight.
        return Run(ctx, Formation, null, "eden_");
    }

    public static IEnumerator Babel(HarnessContext ctx)
    {
        return Run(ctx, "flankers", null, "babel_");
    }

    /// Fights played on their own backdrops, one after the other, so a fresh fight
    /// is checked not to keep the previous fight's picture.
    public static IEnumerator BabelFights(HarnessContext ctx)
    {
        return Fights(ctx, new[] { "firebird", "wyvern", "sandstalker_matriarch", "dread_knight" });
    }

    /// The elites, each on its own backdrop.
    public static IEnumerator Elites(HarnessContext ctx)
    {
        return Fights(ctx, new[] { "storm_eagle", "sting_chameleon", "flame_mammoth", "zu" });
    }

    static IEnumerator Fights(HarnessContext ctx, string[] formations)
    {
        Hd2dBattleLook.DriftEnabled = false;       // Distance settles and stays still
        ExperimentalArt.SetEnabled(false);

        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // These are set after the run starts and before the first fight; the party replaces the
        // starting one for all the fights that follow.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);

        foreach (string formation in formations)
        {
            yield return HarnessFlows.EnterFormation(ctx, formation);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            // The as-cast yields null on a stage of another kind, so the check below fails instead
            // of throwing.
            var stage = BattleStage.Current as SpriteBattleStage;
            var look = stage != null ? stage.Hd2d : null;
            string wants = GameDatabase.Instance.GetFormation(formation)?.Json?.battleBackground;
            // The id must equal the formation's battleBackground; if the formation or its JSON is
            // unknown, wants is null and the check fails. A failure ends the scenario, so later
            // formations are not shown.
            if (!ctx.Check(look != null && look.IsApplied && look.Look != null && look.Look.Id == wants,
                    formation + ": the fight is on its own backdrop", (look?.Look?.Id ?? "none") + ", wants " + wants))
                yield break;

            // The finally block runs after the poses finish, or when the enumerator is disposed
            // partway through.
            try
            {
                float lean = look.Look.Lean;

                // A negative lean turns the party toward the far wall and a positive one toward
                // the enemy wall. pushed_in keeps the far-wall lean and zooms to 1.05, so it is 5%
                // closer than the other poses.
                foreach (var (name, l, zoom) in new[]
                {
                    ("rest", 0f, 1f),
                    ("lean_foes", -lean, 1f),          // party toward the far wall
                    ("lean_party", lean, 1f),         // party toward the enemy wall
                    ("pushed_in", -lean, 1.05f),
                })
                {
                    Hd2dBattleLook.LeanOverride = l;
                    Hd2dBattleLook.ZoomOverride = zoom;
                    // Four frames let the look settle on the new lean and zoom before the shot.
                    yield return ctx.Frames(4);
                    yield return ctx.Screenshot("bg_" + formation + "_" + name);
                }
            }
            finally
            {
                Hd2dBattleLook.LeanOverride = null;
                Hd2dBattleLook.ZoomOverride = null;
            }

            // The last formation is left mid-fight and is neither won nor finished.
            if (formation == formations[formations.Length - 1]) break;
            // Winning and finishing the victory return the run to a state where EnterFormation can
            // start the next fight.
            yield return HarnessAscension.WinFight(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessAscension.FinishVictory(ctx);
            if (!ctx.Passed) yield break;
        }
    }

    /// <summary>
    /// only filters ids when it is not null; the surviving ids are shown in sorted order.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, string formation, string[] only, string prefix)
    {
        Hd2dBattleLook.DriftEnabled = false;       // Distance settles and stays still
        ExperimentalArt.SetEnabled(false);
        string folder = Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Backgrounds");
        var ids = Directory.GetFiles(folder, prefix + "*.png")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(id => only == null || only.Contains(id))
            .OrderBy(id => id)
            .ToList();
        // Checked before starting a run, so an empty folder fails without entering a fight.
        if (!ctx.Check(ids.Count > 0, "there are " + prefix + "* backdrops to show", folder))
            yield break;

        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);

        yield return HarnessFlows.EnterFormation(ctx, formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var stage = BattleStage.Current as SpriteBattleStage;
        var look = stage != null ? stage.Hd2d : null;
        if (!ctx.Check(look != null && look.IsApplied, "the fight shows the HD-2D look", null)) yield break;

        try
        {
            // Zoom stays at 1 for every backdrop. Lean is reset each pass because the previous id
            // was left leaning.
            Hd2dBattleLook.ZoomOverride = 1f;
            foreach (string id in ids)
            {
                Hd2dBattleLook.LeanOverride = 0f;
                stage.SetBackground(id);
                yield return ctx.Frames(3);
                // Three frames after SetBackground, the look should report the id that was just
                // set.
                ctx.Check(look.Look != null && look.Look.Id == id, id + ": its own hd2d.json look", look.Look?.Id ?? "none");
                // A foreground is a PNG with the same name in the Foreground subfolder.
                bool hasFore = File.Exists(Path.Combine(folder, "Foreground", id + ".png"));
                var fg = look.Foreground;
                if (hasFore)
                {
                    // The layer is in the sort: the foreground shows in front of every unit in the scene.
                    int units = UnityEngine.Object.FindObjectsByType<BattleActor>(FindObjectsSortMode.None)
                        .SelectMany(a => a.GetComponentsInChildren<SpriteRenderer>())
                        .Where(r => r.sortingLayerID == 0).Select(r => r.sortingOrder).DefaultIfEmpty(0).Max();
                    // The foreground's order must be strictly above the highest default-layer unit
                    // order. DefaultIfEmpty(0) makes that 0 when no unit sprite is found. Example:
                    // if units reach 12, an order of 13 passes and 12 fails.
                    ctx.Check(fg != null && fg.sortingLayerID == 0 && fg.sortingOrder > units,
                        id + ": its foreground shows in front of the units",
                        fg == null ? "none" : "order " + fg.sortingOrder + " over " + units);
                }
                else
                {
                    // A backdrop without a foreground file must not leave a foreground in place,
                    // for example one from an earlier id.
                    ctx.Check(fg == null, id + ": no foreground (it has none)", null);
                }

                yield return ctx.Screenshot("bg_" + id);

                // Leaning toward the foes moves the foreground the *other* way from the
                // far wall's box: the camera looks at one wall over the other, which is
                // the whole point of the offsets.
                float restX = fg != null ? fg.transform.position.x : 0f;
                // The negative lean is the pose toward the foes. With no look, 0 means no lean at
                // all.
                Hd2dBattleLook.LeanOverride = -(look.Look?.Lean ?? 0f);
                yield return ctx.Frames(3);
                if (fg != null)
                {
                    // The x position must strictly increase from the rest position taken before
                    // leaning.
                    ctx.Check(fg.transform.position.x > restX,
                        id + ": leaning toward the foes slides the foreground the other way from the far wall",
                        string.Format("{0:0.000} -> {1:0.000}", restX, fg.transform.position.x));
                }
                yield return ctx.Screenshot("bg_" + id + "_lean");
            }
        }
        finally
        {
            // Both overrides go back to null so later scenarios run without them.
            Hd2dBattleLook.ZoomOverride = null;
            Hd2dBattleLook.LeanOverride = null;
        }
    }
}
