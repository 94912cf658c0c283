/*
 * Runs two harness scenarios as coroutines. The first starts a seeded run and fights the same
 * goblin formation twice, first with the enemy-bar swap off and then with it on, and wins and
 * finishes the first fight in between. In each fight it charges goblins and stacks statuses on
 * them, then checks which bar names the charge and whether that caption overlaps the status icons.
 * In the swapped fight it also checks the see-through bar copies. After each yielded step the
 * coroutine stops if ctx.Passed is false; the second scenario builds every enemy from its header
 * and checks its critical hit chance.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// "Swap Enemy HP Bars": the enemy HP bar swaps places with the charge bar, and in
/// either placement the charge bar names what a charging enemy is using.
///
/// The goblins charge through BattleUnit.PendingCharge, and the charges are cleared
/// again before the next fight.
/// </summary>
public static class HarnessEnemyBars
{
    private const string Seed = "harness-seed-1";
    private const string Formation = "six_goblins";

    /// <summary>
    /// One row per charged goblin, matched by index to the goblins as enemyUnits lists them: the
    /// action it charges and the statuses it gets first. The third row has no statuses, so that
    /// goblin has no icon row and the overlap checks skip it.
    /// </summary>
    private static readonly (string Action, string[] Statuses)[] Setups = new[]
    {
        ("flanking_strike", new[] { "protect", "shell", "haste", "poison" }),
        ("red_goblin_buff", new[] { "protect", "shell", "haste", "poison", "weaken", "blind" }),
        ("attack", new string[0]),
    };

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Saved so that the finally block puts the setting back whether the scenario finishes or
        // leaves early through a yield break.
        bool before = BattleView.SwapEnemyBars;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed);
            if (!ctx.Passed) yield break;
            MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

            ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);

            // Set explicitly rather than taken from the saved value, so the first fight always
            // tests the lower-row layout.
            BattleView.SetSwapEnemyBars(false);
            yield return Fight(ctx, false);
            if (!ctx.Passed) yield break;

            // Ends the first battle before Fight enters the formation again for the swapped pass.
            yield return HarnessAscension.WinFight(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessAscension.FinishVictory(ctx);
            if (!ctx.Passed) yield break;

            BattleView.SetSwapEnemyBars(true);
            yield return Fight(ctx, true);
        }
        finally
        {
            BattleView.SetSwapEnemyBars(before);
        }
    }

    private static IEnumerator Fight(HarnessContext ctx, bool swapped)
    {
        string mode = swapped ? "swap on" : "swap off";

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        GameDatabase db = GameDatabase.Instance;
        // Only living goblins that are still in the battle count. Fewer than Setups.Length (three)
        // fails the check, and the detail reports the count found.
        var goblins = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).Cast<BattleUnit>().ToList();
        if (!ctx.Check(goblins.Count >= Setups.Length, mode + ": the goblins are up",
                $"{goblins.Count}")) yield break;

        // Charge each goblin *and* give it a status row: what makes the check meaningful
        // is that the caption and the icons would otherwise sit on the same pixels.
        var charging = new System.Collections.Generic.List<(BattleUnit Unit, ActionInstance Charge)>();
        // Only the first Setups.Length goblins are charged. Any others keep whatever PendingCharge
        // they had, and the loop below runs only the HP-bar checks for a goblin without one.
        for (int i = 0; i < Setups.Length; i++)
        {
            BattleUnit goblin = goblins[i];
            foreach (string id in Setups[i].Statuses)
            {
                // Each status lasts 3 turns. Run applies it through the battle's own routine and
                // waits up to 10 seconds for it to finish.
                var status = new StatusInstance(db.GetStatus(id)) { RemainingTurns = 3 };
                yield return Run(ctx, bc, goblin.member.BattleApplyStatus(status, goblin, goblin, false),
                    $"{goblin.UnitName} gets {id}");
                if (!ctx.Passed) yield break;
            }
            // If the setup's action id is not in the database, the goblin charges a plain "attack"
            // instead.
            var charge = ActionInstance.FromTemporaryAbility(
                db.GetAction(Setups[i].Action) ?? db.GetAction("attack"), goblin);
            // The charge targets the first living player unit; First throws if none is alive.
            charge.SetTargets(new System.Collections.Generic.List<BattleUnit> { bc.playerUnits.First(p => p.IsAlive()) });
            goblin.PendingCharge = charge;
            charging.Add((goblin, charge));
        }
        // Gives the view half a second to pick up the charges and statuses before its transforms
        // are read.
        yield return ctx.Wait(0.5f);

        BattleView view = BattleView.Instance;
        foreach (BattleUnit goblin in goblins)
        {
            LowerEntryUI entry = view.GetLowerEntry(goblin);
            BattleActor actor = BattleStage.ViewFor(goblin) as BattleActor;
            if (!ctx.Check(entry != null && actor != null, $"{mode}: {Name(goblin)} has a lower row and a sprite"))
                continue;

            // Two places the bar can be: the lower row, or under the sprite. The mode's
            // HP bar must show no charge overlay or caption; the other one names the charge.
            Transform inRow = entry.transform.Find("MainBar/CpFill");
            // A missing child path leaves the caption null, which the checks below treat as "shows
            // nothing".
            TMPro.TMP_Text rowCaption = entry.transform.Find("MainBar/Text")?.GetComponent<TMPro.TMP_Text>();
            Transform under = actor.transform.Find("UnderAnchor/UnderBar/CpFill");
            TMPro.TMP_Text underCaption = actor.transform.Find("UnderAnchor/UnderBar/Text")?.GetComponent<TMPro.TMP_Text>();

            ActionInstance charge = goblin.PendingCharge;
            // With no charge the name is empty, and the charge-name check below is skipped.
            string chargeName = charge?.GetDisplayName() ?? "";

            // With the swap on, the bar under the sprite is the HP bar, so its charge fill must be
            // missing or inactive, and the lower-row caption must equal the charge name. With the
            // swap off, the roles reverse.
            Transform shownBar = swapped ? under : inRow;
            TMPro.TMP_Text shownCaption = swapped ? underCaption : rowCaption;
            ctx.Check(shownBar == null || !shownBar.gameObject.activeInHierarchy,
                $"{mode}: {Name(goblin)}'s HP bar ({(swapped ? "under the sprite" : "lower row")}) shows no charge overlay");
            // The HP bar's caption passes if it is missing, inactive, or has empty text.
            ctx.Check(shownCaption == null || !shownCaption.gameObject.activeInHierarchy
                || string.IsNullOrEmpty(shownCaption.text),
                $"{mode}: {Name(goblin)}'s HP bar has no caption", $"{shownCaption?.text}");

            TMPro.TMP_Text hidden = swapped ? rowCaption : underCaption;
            if (charge != null)
            {
                ctx.Check(hidden != null && hidden.text == chargeName,
                    $"{mode}: {Name(goblin)}'s charge bar names {chargeName}", $"{hidden?.text}");
            }
        }

        // Do the captions fit? Unswapped, the charge name under the sprite must lie over
        // none of the status icons or their stack counts.
        foreach ((BattleUnit Unit, ActionInstance _) in charging)
        {
            BattleActor actor = BattleStage.ViewFor(Unit) as BattleActor;
            if (actor == null || actor.statusAnchor == null) continue;

            // Enumerating a Transform walks its direct children; only active ones named
            // EffectIconEntry… count as icons.
            var icons = actor.statusAnchor.Cast<Transform>()
                .Where(t => t.name.StartsWith("EffectIconEntry") && t.gameObject.activeInHierarchy)
                .ToList();
            // Goblins with no active icons, such as the third setup, have nothing to overlap.
            if (icons.Count == 0)
            {
                continue;
            }
            // The lowest local y is taken as the first row. For icons at y 0 and 0.3 it is 0,
            // which passes the swapped check.
            float rowA = icons.Min(t => t.localPosition.y);

            if (swapped)
            {
                // Swapped, the first status row must sit back on its anchor.
                ctx.Check(Mathf.Approximately(rowA, 0f),
                    $"{mode}: {Name(Unit)}'s status icons sit on their anchor",
                    $"first row at {rowA:0.000}");
                continue;
            }

            // Reached only unswapped, where the charge caption sits under the sprite next to the
            // icons.
            TMPro.TMP_Text caption = actor.transform.Find("UnderAnchor/UnderBar/Text")?.GetComponent<TMPro.TMP_Text>();
            if (caption == null) continue;

            // Rebuilds the text mesh so the renderer bounds match the current caption before they
            // are read.
            caption.ForceMeshUpdate();
            Bounds txt = caption.GetComponent<Renderer>().bounds;
            var hit = new System.Collections.Generic.List<string>();
            foreach (Transform t in icons)
            {
                // (label, bounds): a status icon, and the stack count beside it.
                var boxes = new System.Collections.Generic.List<(string Label, Bounds B)>();
                if (t.TryGetComponent(out SpriteRenderer icon)) boxes.Add(("icon", icon.bounds));
                TMPro.TMP_Text stacks = t.Find("Stacks")?.GetComponent<TMPro.TMP_Text>();
                if (stacks != null && stacks.gameObject.activeInHierarchy && !string.IsNullOrEmpty(stacks.text))
                    boxes.Add(($"count {stacks.text}", stacks.GetComponent<Renderer>().bounds));

                // A strict overlap test on x and y: text spanning x 0..1 and an icon spanning x
                // 1..2 only touch, since 1 < 1 fails, so they are not counted as a hit.
                foreach ((string label, Bounds b) in boxes)
                    if (txt.min.x < b.max.x && b.min.x < txt.max.x
                        && txt.min.y < b.max.y && b.min.y < txt.max.y)
                        hit.Add($"{t.name} {label} (y {b.min.y:0.000}..{b.max.y:0.000})");
            }
            ctx.Check(hit.Count == 0, $"{mode}: {Name(Unit)}'s charge name lies over none of its {icons.Count} status icons or counts",
                $"text y {txt.min.y:0.000}..{txt.max.y:0.000}, first row raised {rowA:0.000}" + (hit.Count > 0
                    ? "; over " + string.Join(", ", hit) : ""));
        }

        // Each pass saves its own screenshot, named after the swap mode.
        yield return ctx.Screenshot(swapped ? "enemy_bars_swap_on" : "enemy_bars_swap_off");

        // The see-through copies are checked only in the swapped pass, while the charges are still
        // set.
        if (swapped)
        {
            // Back Row Bars: a see-through copy of every floor bar, drawn only when
            // the setting is switched on.
            yield return BackRowBars(ctx, mode, goblins);
            if (!ctx.Passed) yield break;
        }

        // Clear the charges before the next fight.
        foreach ((BattleUnit Unit, ActionInstance _) in charging)
            Unit.PendingCharge = null;
        // Two frames let the view drop the cleared charges before the next step.
        yield return ctx.Frames(2);
    }

    private static IEnumerator BackRowBars(HarnessContext ctx, string mode, System.Collections.Generic.List<BattleUnit> goblins)
    {
        // Goblins without a BattleActor are dropped. The search includes inactive objects, so a
        // copy is found even when its object is switched off.
        var ghosts = goblins.Select(g => (Unit: g, Actor: BattleStage.ViewFor(g) as BattleActor))
            .Where(p => p.Actor != null)
            .Select(p => (p.Unit, p.Actor, Ghost: p.Actor.GetComponentInChildren<UnderBarGhost>(true)))
            .ToList();
        // Needs at least one goblin with a view, and a copy on each. The detail reads "found of
        // total".
        if (!ctx.Check(ghosts.Count > 0 && ghosts.All(p => p.Ghost != null),
            $"{mode}: every goblin's floor bar has a see-through copy", $"{ghosts.Count(p => p.Ghost != null)} of {ghosts.Count}"))
            yield break;

        // Off by default, and then no copy draws.
        ctx.Check(!UnderBarGhost.Shown, $"{mode}: Back Row Bars is off by default");
        // Both the static setting and every copy's own Showing flag must be off.
        ctx.Check(ghosts.All(p => !p.Ghost.Showing), $"{mode}: Back Row Bars off: no copy draws",
            string.Join(", ", ghosts.Where(p => p.Ghost.Showing).Select(p => Name(p.Unit))));

        // Each enemy's floor bar against the bodies of the enemies in front of it: where
        // a body overlaps the bar, the body must sort above the bar.
        var misplaced = new System.Collections.Generic.List<string>();
        var conceded = new System.Collections.Generic.List<string>();
        foreach (var bar in ghosts)
        {
            // Only active renderers under the floor bar count. barOrder is their highest
            // sortingOrder, and bars is the union of their bounds.
            Transform underBar = bar.Actor.transform.Find("UnderAnchor/UnderBar");
            UnityEngine.Renderer[] barRenderers = underBar != null
                ? underBar.GetComponentsInChildren<UnityEngine.Renderer>(false) : new UnityEngine.Renderer[0];
            if (barRenderers.Length == 0) continue;
            int barOrder = barRenderers.Max(r => r.sortingOrder);
            // The union starts from the first renderer's bounds, so the default Bounds at the
            // origin is never folded in.
            Bounds bars = barRenderers[0].bounds;
            foreach (UnityEngine.Renderer r in barRenderers) bars.Encapsulate(r.bounds);

            foreach (var body in ghosts)
            {
                SpriteRenderer sr = body.Actor.spriteRenderer;
                if (body.Unit == bar.Unit || sr == null) continue;
                // Only bodies whose actor stands lower on screen than the bar's actor are
                // compared; equal or higher y is skipped.
                if (body.Actor.transform.position.y >= bar.Actor.transform.position.y) continue;
                Bounds b = sr.bounds;
                if (b.max.x <= bars.min.x || bars.max.x <= b.min.x || b.max.y <= bars.min.y || bars.max.y <= b.min.y)
                    continue;
                // Each overlapping pair goes to misplaced when the body's sortingOrder is above
                // the bar's highest, and to conceded otherwise.
                string describe = $"{Name(bar.Unit)} bar {barOrder} vs {Name(body.Unit)} body {body.Actor.spriteRenderer.sortingOrder}";
                ((barOrder < body.Actor.spriteRenderer.sortingOrder) ? misplaced : conceded).Add(describe);
            }
        }
        // Passes only if at least one overlapping pair was found and every pair has the body above
        // the bar. The detail lists conceded pairs if there are any, else the misplaced ones.
        ctx.Check(misplaced.Count > 0 && conceded.Count == 0,
            $"{mode}: Back Row Bars off: the front row's bodies cover the back row's bars",
            string.Join("; ", conceded.Count > 0 ? conceded : misplaced));

        // The setting is switched on, given two frames, checked and screenshotted, then switched
        // off and checked again, so it ends in the off state the first checks expect.
        UnderBarGhost.SetShown(true);
        yield return ctx.Frames(2);
        ctx.Check(ghosts.All(p => p.Ghost.Showing), $"{mode}: Back Row Bars on: every copy draws",
            string.Join(", ", ghosts.Where(p => !p.Ghost.Showing).Select(p => Name(p.Unit))));
        yield return ctx.Screenshot("enemy_bars_back_row_bars_on");

        UnderBarGhost.SetShown(false);
        yield return ctx.Frames(2);
        ctx.Check(ghosts.All(p => !p.Ghost.Showing), $"{mode}: Back Row Bars off again: no copy draws");
    }

    /// <summary>
    /// Formats as name@row,column, so goblins that share a name can still be told apart in
    /// messages.
    /// </summary>
    private static string Name(BattleUnit unit) => $"{unit.UnitName}@{unit.Position.Row},{unit.Position.Column}";

    /// <summary>
    /// Runs the routine on the BattleController and waits until it completes or the given seconds
    /// pass, with name labelling the wait. Nothing here stops the routine after a timeout.
    /// </summary>
    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        bool done = false;
        bc.StartCoroutine(RunAndReport());
        yield return ctx.WaitUntil(() => done, seconds, name);

        IEnumerator RunAndReport()
        {
            // Yielding the enumerator runs it to completion as a nested coroutine, so done is set
            // only after the whole routine has finished.
            yield return routine;
            done = true;
        }
    }
}

/// <summary>
/// The Weapon Master crits, and only the Weapon Master: every monster's critical hit
/// chance, read from a bestiary-style EnemyMember built from its header, is 0 - except
/// the Weapon Master's, which is 50.
/// </summary>
public static class HarnessEnemyCrit
{
    private const string Seed = "harness-seed-1";
    private const string WeaponMasterId = "gilgamesh";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Critical Hit Chance must exist as a derived stat, and its min must be exactly 0.
        DerivedStatJson crit = GameDatabase.Instance.GetDerivedStat("critChance");
        ctx.Check(crit != null && crit.min == 0f, "Critical Hit Chance's floor is 0", $"{crit?.min}");

        var off = new System.Collections.Generic.List<string>();
        int stocked = 0;
        // Ordering by id keeps the list of offenders in a stable order. Each header gets a fresh
        // EnemyMember.
        foreach (EnemyHeader header in GameDatabase.Instance.EnemyDb.All.OrderBy(h => h.Json.id))
        {
            var enemy = new EnemyMember();
            enemy.InitializeFromHeader(header);
            float chance = enemy.GetFinalStat("critchance");

            stocked++;
            // The Weapon Master must read exactly 50; any other enemy with a nonzero chance is
            // listed with its value.
            if (header.Json.id == WeaponMasterId)
                ctx.Check(chance == 50f, $"the Weapon Master ({header.Json.displayName}) crits at 50%", $"{chance}");
            else if (chance != 0f)
                off.Add($"{header.Json.id} {chance}");
        }
        // stocked includes the Weapon Master, so stocked - 1 is the number of others, and stocked
        // > 1 requires at least one of them.
        ctx.Check(stocked > 1 && off.Count == 0, $"every other monster ({stocked - 1}) crits at 0%", string.Join(", ", off));
    }
}
