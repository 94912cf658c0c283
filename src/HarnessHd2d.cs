/*
 * Starts a seeded run and a battle, then measures the HD-2D battle stage: shadow leg folding, the
 * camera's lean and push-in, how the HUD and command menu behave around them, black bars on
 * ultrawide screens, each backdrop's look, and a filmed frame sequence. Each public coroutine sets
 * static switches on Hd2dBattleLook and Hd2dUnitShadow, takes its readings, reports them through
 * ctx.Check with a detail string, and puts the switches back in a finally block. Readings come
 * from offscreen renders of the environment camera, screen projections of unit positions, and
 * private HUD inset state read by reflection. The private helpers turn those raw pixels and
 * rectangles into the single numbers that the checks compare.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Checks for the battle stage's HD-2D look: shadows, the camera's lean and push-in,
/// the HUD around it, ultrawide bars, every backdrop's look, and a filmed reel.
/// </summary>
public static class HarnessHd2d
{
    /// <summary>
    /// All three flows pass this same seed to StartNewRun, so each one begins from the same run
    /// setup.
    /// </summary>
    private const string Seed = "harness-seed-1";

    /// <summary>
    /// The per-backdrop loop in Scenario cycles these ids and expects each loaded look's Id to
    /// equal the id it set. The first entry is also the backdrop restored after the loop.
    /// </summary>
    private static readonly string[] Backdrops =
    {
        "177221_12", "177221_20", "177221_5", "177221_30", "177221_51", "177221_46",
        "177221_43", "177221_42", "battle_backgrounds_ffv_5", "battle_backgrounds_ffv_19",
        "battle_backgrounds_ffv_17", "battle_backgrounds_ffv_14"
    };

    /// <summary>
    /// Fights the carapace_brood formation with a floor-4 party and reads each visible shadow's
    /// _Hd2dShadowLegs material value. The smallest value among the carapace enemies must exceed
    /// 0.001, and every party value must be at most a quarter of it. A second screenshot is taken
    /// with folding turned off for comparison. The finally block restores both static switches
    /// whether the iterator ends normally, breaks early or is disposed.
    /// </summary>
    public static IEnumerator ShadowLegs(HarnessContext ctx)
    {
        // With drift off, the camera stays still while the shadows are read and photographed.
        Hd2dBattleLook.DriftEnabled = false;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
            // Each flow step records failure in ctx, and the run stops at the first failed step
            // rather than measuring a battle that never started.
            if (!ctx.Passed) yield break;
            MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
            // The default party is replaced with one built through floor 4, so the party side is
            // fixed for the comparison.
            ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
            yield return HarnessFlows.EnterFormation(ctx, "carapace_brood");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            // The `as` cast gives null on any other stage type, and the check below turns that
            // into a failure and an early exit.
            var stage = BattleStage.Current as SpriteBattleStage;
            if (!ctx.Check(stage != null && stage.Hd2d != null,
                    "the fight is on the sprite stage, with the HD-2D look", null))
                yield break;
            // The short wait lets the shadows take up their first positions before their materials
            // are read.
            yield return ctx.Wait(0.3f);

            var bugs = new List<(string name, float legs)>();
            var party = new List<(string name, float legs)>();
            foreach (Hd2dUnitShadow shadow in stage.Hd2d.Shadows)
            {
                // Shadows with no actor, no unit, or not currently visible have no leg value worth
                // comparing.
                if (shadow.Actor == null || shadow.Actor.unit == null || !shadow.Visible) continue;
                float legs = shadow.Cast.sharedMaterial.GetFloat("_Hd2dShadowLegs");
                // Enemies whose EnemyID is carapace go into the bug list. Any other enemy falls
                // through and is skipped by the IsEnemy test below.
                if (shadow.Actor.unit is BattleEnemy enemy && enemy.enemyMember?.EnemyID == "carapace")
                {
                    bugs.Add((shadow.Actor.unit.UnitName, legs));
                    continue;
                }
                if (!shadow.Actor.unit.IsEnemy)
                    party.Add((shadow.Actor.unit.UnitName, legs));
            }

            // With no bugs the minimum is 0, so the check below fails instead of Min throwing on
            // an empty list.
            float bugLegs = bugs.Count > 0 ? bugs.Min(b => b.legs) : 0f;
            ctx.Check(bugs.Count > 0 && bugLegs > 0.001f,
                "every Pill Bug's cast shadow turns on its shell, above its leg tips", Describe(bugs));
            // All() is true on an empty list, so Count > 0 is required. Example: a smallest bug
            // value of 0.4 allows party values up to 0.1.
            ctx.Check(party.Count > 0 && party.All(p => p.legs <= bugLegs * 0.25f),
                "the party's cast shadows fold a quarter of a bug's legs or less", Describe(party));
            yield return ctx.Screenshot("shadow_legs");

            // Folding off gives the comparison shot; the finally block sets it back to true.
            Hd2dUnitShadow.FoldLegs = false;
            yield return ctx.Wait(0.2f);
            yield return ctx.Screenshot("shadow_legs_unfolded");
        }
        finally
        {
            Hd2dBattleLook.DriftEnabled = true;
            Hd2dUnitShadow.FoldLegs = true;
        }
    }

    /// <summary>
    /// Fights six goblins and goes through the HD-2D look step by step: a baseline on-state check,
    /// a still camera, the lean following turns, the lean moving only the scenery, the push-in
    /// about the acting unit, smooth sub-pixel motion, contact shadows, ultrawide bars,
    /// per-backdrop looks, disabling and re-enabling, and an attack. Later steps rely on earlier
    /// ones having reset their overrides, and the finally block clears all of them on any exit.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Every RenderAlone comparison below uses this size, so row, column, shift and pixel-count
        // thresholds are in 960x540 pixels.
        const int shotWidth = 960, shotHeight = 540;
        Hd2dBattleLook.DriftEnabled = false;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
            if (!ctx.Passed) yield break;
            MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
            ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
            yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            var stage = BattleStage.Current as SpriteBattleStage;
            if (!ctx.Check(stage != null && stage.Hd2d != null,
                    "the fight is on the sprite stage, with the HD-2D look", null))
                yield break;
            Hd2dBattleLook look = stage.Hd2d;
            // The backdrop is found by name and may be null. That failure is recorded without
            // stopping, and the later uses either null-check it or fail their own checks.
            SpriteRenderer backdrop = GameObject.Find("Battle Background")?.GetComponent<SpriteRenderer>();
            ctx.Check(backdrop != null, "the flat backdrop renderer is there", null);
            yield return ctx.Wait(0.3f);
            // Baseline check of the whole on-state, repeated later after the backdrop loop, after
            // re-enabling and after the attack.
            CheckOn(ctx, stage, look, backdrop, "on");
            yield return ctx.Screenshot("hd2d_battle");

            // The camera holds still once the lean has settled.
            Hd2dBattleLook.DriftEnabled = true;
            Camera env = look.EnvironmentCamera;
            yield return ctx.WaitUntil(() => look.Lean == look.LeanTarget, 5f,
                "the first turn's lean settles", true);
            // PrepareRender runs before both readings, so each pose is read after the same
            // preparation. The check needs exact equality, so even a tiny drift of position,
            // rotation or lean fails it.
            look.PrepareRender(env);
            Vector3 heldPosition = env.transform.position;
            Quaternion heldRotation = env.transform.rotation;
            float heldLean = look.Lean;
            yield return ctx.Wait(1.5f);
            look.PrepareRender(env);
            ctx.Check(env.transform.position == heldPosition && env.transform.rotation == heldRotation
                      && look.Lean == heldLean,
                "the backdrop holds still: the HD-2D camera films from the same place over time, the lean held",
                $"moved {(env.transform.position - heldPosition).magnitude:0.000000}, "
                + $"turned {Quaternion.Angle(heldRotation, env.transform.rotation):0.0000} degrees, "
                + $"lean {heldLean:0.000000} -> {look.Lean:0.000000}");
            // Drift goes off again so that the lean and zoom readings after this point are not
            // disturbed.
            Hd2dBattleLook.DriftEnabled = false;

            // The lean follows whose turn it is.
            BattleUnit partyUnit = BattleController.Instance.currentUnit;
            // Takes the first enemy unit among the stage's actor views. If there is none, the
            // turn-switching part below is skipped.
            BattleUnit enemyUnit = stage.Views.OfType<BattleActor>().Select(a => a.unit)
                .FirstOrDefault(u => u != null && u.IsEnemy);
            // fullLean is the current look's configured lean. Example: with 0.05, a party turn
            // must show a lean above 0.01.
            float fullLean = look.Look.Lean;
            ctx.Check(partyUnit != null && !partyUnit.IsEnemy && look.Lean > 0.2f * fullLean,
                "a party member's turn leans the view toward the party",
                $"lean {look.Lean:0.0000} of {fullLean:0.0000}");
            if (enemyUnit != null)
            {
                float leanBefore = look.Lean;
                // The turn-begin event is raised directly with the enemy, without going through
                // the battle controller.
                BattleStage.RaiseTurnBegan(enemyUnit);
                yield return ctx.Wait(0.25f);
                float midway = look.Lean;
                yield return ctx.WaitUntil(() => look.Lean == look.LeanTarget, 5f,
                    "the lean settles on the enemies", true);
                float margin = 0.05f * fullLean;
                // The 0.25 s sample must sit strictly between the start and the settled value, at
                // least 5% of fullLean from each end, which shows easing rather than a jump.
                // Example: fullLean 0.05 easing from 0.05 to -0.05 needs a midway value between
                // -0.0475 and 0.0475.
                ctx.Check(look.Lean < -0.2f * fullLean && midway < leanBefore - margin && midway > look.Lean + margin,
                    "an enemy's turn eases the view across toward the enemies",
                    $"from {leanBefore:0.0000}, 0.25 s in {midway:0.0000}, settled {look.Lean:0.0000}");
                yield return ctx.Screenshot("lean_enemies");
                // Handing the turn back to the party unit leaves the lean on the party side for
                // the later steps.
                BattleStage.RaiseTurnBegan(partyUnit);
                yield return ctx.WaitUntil(() => look.Lean == look.LeanTarget, 5f,
                    "the lean settles back on the party", true);
                ctx.Check(look.Lean > 0.2f * fullLean, "and the next party turn leans it back",
                    $"lean {look.Lean:0.0000}");
                yield return ctx.Screenshot("lean_party");
            }

            // A lean slides the scenery, never the floor under the units.
            Hd2dBattleLook.LeanOverride = 0f;
            // Two offscreen renders, one at lean 0 and one at full lean. The camera position is
            // compared between them to show that the lean does not move the environment camera's
            // transform.
            Color32[] still = RenderAlone(env, shotWidth, shotHeight);
            Vector3 stillCamera = env.transform.position;
            Hd2dBattleLook.LeanOverride = fullLean;
            Color32[] leaning = RenderAlone(env, shotWidth, shotHeight);
            bool cameraStill = env.transform.position == stillCamera;
            Hd2dBattleLook.LeanOverride = null;
            // GetPixels32 returns rows from the bottom up, so rows 0 to feetRow are the floor
            // below the focus band's top edge. Example: FocusBand.y 0.4 gives floor(216) - 1 =
            // 215.
            int feetRow = Mathf.Clamp(Mathf.FloorToInt(look.FocusBand.y * shotHeight) - 1, 0, shotHeight - 1);
            int floorChanged = 0;
            int floorWorst = 0;
            for (int row = 0; row <= feetRow; row++)
            {
                for (int col = 0; col < shotWidth; col++)
                {
                    Color32 stillPixel = still[row * shotWidth + col];
                    Color32 leanPixel = leaning[row * shotWidth + col];
                    // The per-pixel difference is the largest of the three channel differences.
                    int diff = Mathf.Max(Mathf.Abs(stillPixel.r - leanPixel.r),
                        Mathf.Max(Mathf.Abs(stillPixel.g - leanPixel.g), Mathf.Abs(stillPixel.b - leanPixel.b)));
                    floorWorst = Mathf.Max(floorWorst, diff);
                    // Differences of 3/255 or less are treated as noise. Up to 240 changed pixels
                    // are allowed in the check below.
                    if (diff > 3) floorChanged++;
                }
            }
            // Matches the top fifth of the frame, rows 432 to 536, where the far wall sits,
            // searching shifts from -40 to 40 px. Example: fullLean 0.03 gives an expected shift
            // of -round(28.8) = -29, and the match must land within 2 px of it.
            int wallShift = BestShift(still, leaning, shotWidth, Mathf.RoundToInt(shotHeight * 0.8f), shotHeight - 4, 40);
            int expectedShift = -Mathf.RoundToInt(fullLean * shotWidth);
            ctx.Check(cameraStill && floorChanged <= 240 && Mathf.Abs(wallShift - expectedShift) <= 2,
                "the units stay planted: a lean slides only the scenery behind them, never the floor at their feet",
                $"camera still {cameraStill}; {floorChanged} floor pixels changed by more than 3/255 up to the feet "
                + $"(row {feetRow} of {shotHeight}, worst {floorWorst}); far wall slid {wallShift} px, expected {expectedShift}");

            // The push-in on the acting unit.
            BattleUnit actingUnit = BattleController.Instance.currentUnit;
            // Zoom must equal its target exactly, which means the push-in has fully settled and is
            // not just near it.
            ctx.Check(look.ZoomTarget > 1.0001f && look.Zoom == look.ZoomTarget,
                "a turn pushes the camera in on whoever acts, and it settles",
                $"zoom {look.Zoom:0.0000}, target {look.ZoomTarget:0.0000}");
            Camera stageCam = stage.StageCamera;
            // The unit whose home position is farthest from the acting unit gives the longest
            // on-screen gap, which makes the zoom ratio easiest to measure.
            BattleUnit farthest = stage.Views.OfType<BattleActor>().Select(a => a.unit)
                .Where(u => u != null && !object.ReferenceEquals(u, actingUnit))
                .OrderByDescending(u => Vector3.Distance(stage.GetHomePosition(u), stage.GetHomePosition(actingUnit)))
                .FirstOrDefault();
            if (actingUnit != null && farthest != null)
            {
                Vector3 actingFeet = stage.GetHomePosition(actingUnit);
                Vector3 farFeet = stage.GetHomePosition(farthest);
                // The acting view's world position is saved so that the zoom can be shown to move
                // the camera only, not the unit.
                Vector3 actingWorld = stage.GetView(actingUnit) is BattleActor actingView
                    ? actingView.transform.position
                    : Vector3.zero;
                WorldBoundsHudInset[] insets =
                    UnityEngine.Object.FindObjectsByType<WorldBoundsHudInset>(FindObjectsSortMode.None);

                // ZoomOverride 1 forces no push-in. Two frames let the camera take up the forced
                // value before projecting points.
                Hd2dBattleLook.ZoomOverride = 1f;
                yield return ctx.Frames(2);
                float sizeAtRest = stageCam.orthographicSize;
                Vector3 positionAtRest = stageCam.transform.position;
                Vector3 actingRest = stageCam.WorldToScreenPoint(actingFeet);
                Vector3 farRest = stageCam.WorldToScreenPoint(farFeet);
                string panelsRest = PanelLayout(insets);
                Rect menuRest = MenuOnScreen(stageCam);
                Vector3 menuPivotRest = BattleView.Instance != null
                    ? stageCam.WorldToScreenPoint(BattleView.Instance.CommandMenuRoot.position)
                    : Vector3.zero;

                // 1 + Look.Zoom is the look's full push-in. The same points and HUD readings are
                // taken again at this zoom.
                Hd2dBattleLook.ZoomOverride = 1f + look.Look.Zoom;
                yield return ctx.Frames(2);
                Vector3 actingIn = stageCam.WorldToScreenPoint(actingFeet);
                Vector3 farIn = stageCam.WorldToScreenPoint(farFeet);
                string panelsIn = PanelLayout(insets);
                Rect menuIn = MenuOnScreen(stageCam);
                Vector3 menuPivotIn = BattleView.Instance != null
                    ? stageCam.WorldToScreenPoint(BattleView.Instance.CommandMenuRoot.position)
                    : Vector3.zero;
                yield return ctx.Screenshot("zoomed_in");
                Hd2dBattleLook.ZoomOverride = null;
                yield return ctx.Frames(2);

                // The acting feet must move 1.5 px or less on screen. The far gap must grow by the
                // zoom factor within 2 px. Example: a 200 px gap with Look.Zoom 0.15 wants 230 px.
                float actingMoved = Vector2.Distance(actingRest, actingIn);
                float farRestGap = Vector2.Distance(farRest, actingRest);
                float farInGap = Vector2.Distance(farIn, actingIn);
                float farWanted = farRestGap * (1f + look.Look.Zoom);
                Vector3 actingWorldAfter = stage.GetView(actingUnit) is BattleActor actingAfter
                    ? actingAfter.transform.position
                    : Vector3.zero;
                ctx.Check(actingMoved <= 1.5f && Mathf.Abs(farInGap - farWanted) <= 2f && actingWorldAfter == actingWorld,
                    "the push-in zooms about the acting unit: it holds its place, the others move out by the zoom",
                    $"acting unit moved {actingMoved:0.0} px; farthest unit {farRestGap:0.0} -> {farInGap:0.0} px away (want {farWanted:0.0}); "
                    + $"world position unchanged {actingWorldAfter == actingWorld}");

                Vector2 menuMoved = menuPivotIn - menuPivotRest;
                // The menu counts as on screen only if its whole rectangle, pushed in, lies within
                // the screen's pixel bounds.
                bool menuOnScreen = menuIn.xMin >= 0f && menuIn.yMin >= 0f
                                    && menuIn.xMax <= Screen.width && menuIn.yMax <= Screen.height;
                ctx.Check(menuRest.width > 0f && menuMoved.magnitude <= 1.5f && menuOnScreen,
                    "the command menu holds its spot through the push-in and stays on screen",
                    $"menu pivot moved {menuMoved.magnitude:0.0} px; pushed in {menuIn.xMin:0}-{menuIn.xMax:0} x "
                    + $"{menuIn.yMin:0}-{menuIn.yMax:0} of {Screen.width}x{Screen.height}");

                // Only a player unit can have the menu re-shown. It is shown again at full
                // push-in, and the pivot is read at end of frame to see where it is actually
                // drawn.
                if (actingUnit is BattlePlayer showFor && BattleView.Instance != null)
                {
                    Hd2dBattleLook.ZoomOverride = 1f + look.Look.Zoom;
                    yield return ctx.Frames(2);
                    BattleView.Instance.ShowCommandMenu(showFor, false);
                    yield return new WaitForEndOfFrame();
                    Vector3 menuPivotShown = stageCam.WorldToScreenPoint(BattleView.Instance.CommandMenuRoot.position);
                    float shownDrift = Vector2.Distance(menuPivotShown, menuPivotRest);
                    Hd2dBattleLook.ZoomOverride = null;
                    yield return ctx.Frames(2);
                    ctx.Check(shownDrift <= 1.5f, "a command menu re-shown mid-frame is held before the frame draws",
                        $"drawn {shownDrift:0.0} px from its spot at the full push-in");
                }

                // HudFreeArea returns screen fractions, so the menu's left edge is divided by
                // Screen.width to compare them. Example: a menu at 1344 of 1920 gives 0.7, so the
                // room must end by 0.702.
                Rect room = look.HudFreeArea(true);
                float menuStart = menuRest.xMin / Screen.width;
                ctx.Check(menuRest.width > 0f && room.xMax <= menuStart + 0.002f,
                    "a party turn's push-in keeps room for the command menu before it opens",
                    $"room ends at {room.xMax:0.000}, the menu starts at {menuStart:0.000}");
                // The layouts are compared as one-decimal text, so offset changes too small to
                // change that text are not caught.
                ctx.Check(insets.Length != 0 && panelsIn == panelsRest,
                    "the HUD panels fitted to the backdrop stay put while the camera pushes in",
                    insets.Length == 0 ? "no WorldBoundsHudInset found"
                    : panelsIn == panelsRest ? panelsRest : panelsRest + " -> " + panelsIn);

                // After ResetView, zoom and lean must reach exactly 1 and 0. The camera size and
                // position must then match the readings taken under ZoomOverride 1.
                look.ResetView();
                yield return ctx.WaitUntil(() => look.Zoom == 1f && look.Lean == 0f, 5f,
                    "the view eases back to neutral", true);
                ctx.Check(look.Zoom == 1f && look.Lean == 0f
                          && Mathf.Abs(stageCam.orthographicSize - sizeAtRest) < 1e-05f
                          && Vector3.Distance(stageCam.transform.position, positionAtRest) < 1e-05f,
                    "a won fight eases the view back out: no lean, the camera back exactly where the scene had it",
                    $"zoom {look.Zoom}, lean {look.Lean}, size {stageCam.orthographicSize:0.00000} vs {sizeAtRest:0.00000}");

                // A new turn for the same unit must bring back all three targets: zoom, lean and
                // anchor.
                BattleStage.RaiseTurnBegan(actingUnit);
                yield return ctx.WaitUntil(() => look.Zoom == look.ZoomTarget && look.Lean == look.LeanTarget
                                                 && look.ZoomAnchor == look.ZoomAnchorTarget, 5f,
                    "the next turn pushes in again", true);
                yield return ctx.Wait(0.8f);
                // The free area for this check is taken with false instead of the true used for
                // the party-turn menu room above.
                Rect free = look.HudFreeArea(false);
                var underHud = new List<string>();
                foreach (BattleActor actor in stage.Views.OfType<BattleActor>())
                {
                    // Only units whose home rectangle starts inside the free area are tested. A
                    // unit already under the HUD at rest is skipped.
                    if (!look.UnitRectAtHome(actor, out Rect home)) continue;
                    if (home.xMin < free.xMin || home.xMax > free.xMax || home.yMin < free.yMin || home.yMax > free.yMax)
                        continue;
                    Vector2 anchor = look.ZoomAnchor;
                    float zoom = look.Zoom;
                    // Scales the home rectangle about the zoom anchor. Example: anchor x 0.5, edge
                    // 0.8, zoom 1.2 gives 0.5 + 0.3 * 1.2 = 0.86.
                    Rect pushed = Rect.MinMaxRect(anchor.x + (home.xMin - anchor.x) * zoom,
                        anchor.y + (home.yMin - anchor.y) * zoom,
                        anchor.x + (home.xMax - anchor.x) * zoom,
                        anchor.y + (home.yMax - anchor.y) * zoom);
                    // A 0.001 tolerance on each edge keeps rounding from flagging a unit that only
                    // touches the boundary.
                    if (pushed.xMin < free.xMin - 0.001f || pushed.xMax > free.xMax + 0.001f
                        || pushed.yMin < free.yMin - 0.001f || pushed.yMax > free.yMax + 0.001f)
                        underHud.Add($"{actor.gameObject.name} {pushed.xMin:0.000}-{pushed.xMax:0.000}");
                }
                ctx.Check(underHud.Count == 0 && look.Zoom >= 1f, "the push-in stops before any unit slides under the HUD",
                    $"zoom {look.Zoom:0.0000} of {1f + look.Look.Zoom:0.00}; free area {free.xMin:0.000}-{free.xMax:0.000} x "
                    + $"{free.yMin:0.000}-{free.yMax:0.000}"
                    + (underHud.Count == 0 ? "" : "; under: " + string.Join(", ", underHud)));
                yield return ctx.Screenshot("pushed_in_capped");
            }

            // A hair's lean moves the picture without texel pops.
            Hd2dBattleLook.LeanOverride = 0.5f * fullLean;
            Color32[] halfLean = RenderAlone(env, shotWidth, shotHeight);
            // A tiny extra lean on top of half the full lean. The two renders show how far a
            // minimal lean step moves the picture.
            Hd2dBattleLook.LeanOverride = 0.5f * fullLean + 0.00010416667f;
            Color32[] hairLean = RenderAlone(env, shotWidth, shotHeight);
            Hd2dBattleLook.LeanOverride = null;
            // Buckets every pixel by its largest channel difference, from 0 to 255.
            int[] histogram = new int[256];
            for (int p = 0; p < halfLean.Length; p++)
            {
                int diff = Mathf.Max(Mathf.Abs(halfLean[p].r - hairLean[p].r),
                    Mathf.Max(Mathf.Abs(halfLean[p].g - hairLean[p].g), Mathf.Abs(halfLean[p].b - hairLean[p].b)));
                histogram[diff]++;
            }
            // Steps down from 255 to the highest non-empty bucket, which is the worst single
            // pixel.
            int worstDiff = 255;
            while (worstDiff > 0 && histogram[worstDiff] == 0) worstDiff--;
            int bulkDiff = 0;
            int within = 0;
            // Finds the smallest difference that covers 99.9% of pixels. At 960x540 that is
            // 517,882 of 518,400 pixels.
            for (; bulkDiff < 255; bulkDiff++)
            {
                within += histogram[bulkDiff];
                if (within >= halfLean.Length * 0.999) break;
            }
            ctx.Check(bulkDiff <= 16 && worstDiff <= 64, "a hair's lean moves the picture smoothly (no texel pops)",
                $"99.9% of pixels within {bulkDiff}/255, worst {worstDiff}/255");

            // Contact shadows under the goblins.
            List<BattleActor> goblins = stage.Views.OfType<BattleActor>()
                .Where(a => a != null && a.unit != null && a.unit.IsEnemy && a.isActiveAndEnabled)
                .ToList();
            var misplaced = new List<string>();
            foreach (BattleActor goblin in goblins)
            {
                Hd2dUnitShadow shadow = look.Shadows.FirstOrDefault(s => s.Actor == goblin);
                // A missing shadow or an unreadable texture counts as unmeasured, and that also
                // fails the check.
                if (shadow == null || !TryLowestPixelY(goblin.spriteRenderer, out float lowestY, out float texel))
                {
                    misplaced.Add(goblin.gameObject.name + " unmeasured");
                }
                else
                {
                    // Distance from the contact shadow to the lowest opaque row, in texels.
                    // Example: texel 0.01 and gap 0.02 is 2.0 texels, which is over 1.5 and fails.
                    float gap = shadow.Contact.transform.position.y - lowestY;
                    if (Mathf.Abs(gap) > 1.5f * texel)
                        misplaced.Add($"{goblin.gameObject.name} {gap / texel:0.0} texels");
                }
            }
            ctx.Check(goblins.Count > 0 && misplaced.Count == 0, "each goblin's contact shadow lies on its lowest drawn row",
                misplaced.Count == 0 ? $"{goblins.Count} goblins" : string.Join(", ", misplaced));

            if (goblins.Count > 0)
            {
                BattleActor jumper = goblins[0];
                Hd2dUnitShadow jumpShadow = look.Shadows.First(s => s.Actor == jumper);
                float groundY = jumpShadow.Contact.transform.position.y;
                // The expected airborne height is the world-space height of a one-unit local rise
                // in the parent's space, or 1 when there is no parent.
                float riseHeight = jumper.transform.parent != null
                    ? jumper.transform.parent.TransformVector(new Vector3(0f, 1f, 0f)).y
                    : 1f;
                // Raises the first goblin one local unit over 0.2 s. Its contact shadow must stay
                // where it was on the floor.
                yield return jumper.MoveLocalOffsetBlocking(new Vector2(0f, 1f), 0.2f);
                yield return ctx.Frames(2);
                float risenY = jumpShadow.Contact.transform.position.y;
                ctx.Check(Mathf.Abs(risenY - groundY) < 0.005f && Mathf.Abs(jumper.Airborne - riseHeight) < 0.01f,
                    "a unit risen straight up keeps its shadow on the floor",
                    $"shadow moved {risenY - groundY:0.0000}, airborne {jumper.Airborne:0.000} of {riseHeight:0.000}");
                // When risen, the cast silhouette must be nearly gone (alpha below 0.01) and the
                // contact spot faint (below 0.2).
                ctx.Check(jumpShadow.Cast.color.a < 0.01f && jumpShadow.Contact.color.a < 0.2f,
                    "high up, its cast silhouette lets go and the spot under it fades",
                    $"cast {jumpShadow.Cast.color.a:0.000}, spot {jumpShadow.Contact.color.a:0.000}");
                yield return ctx.Screenshot("risen");
                yield return jumper.MoveLocalOffsetBlocking(new Vector2(0f, -1f), 0.2f);
                yield return ctx.Frames(2);
                ctx.Check(Mathf.Abs(jumper.Airborne) < 0.001f
                          && Mathf.Abs(jumpShadow.Contact.transform.position.y - groundY) < 0.005f,
                    "landing puts the shadow back under its feet", $"airborne {jumper.Airborne:0.0000}");

                // A 0.35-alpha tint must bring the cast alpha below 60% of its solid value. The
                // hover tint must leave that value unchanged, and popping the tint must restore it
                // within 0.001.
                float solid = jumpShadow.Cast.color.a;
                jumper.PushTint(new Color(1f, 1f, 1f, 0.35f));
                yield return ctx.Frames(2);
                float faded = jumpShadow.Cast.color.a;
                jumper.SetHoverTint(true);
                yield return ctx.Frames(2);
                float hovered = jumpShadow.Cast.color.a;
                jumper.SetHoverTint(false);
                jumper.PopTint();
                yield return ctx.Frames(2);
                ctx.Check(solid > 0f && faded < solid * 0.6f && Mathf.Abs(hovered - faded) < 0.001f
                          && Mathf.Abs(jumpShadow.Cast.color.a - solid) < 0.001f,
                    "a see-through status fades the shadow too, the hover silhouette doesn't undo it",
                    $"{solid:0.000} -> {faded:0.000}, hovered {hovered:0.000}, after {jumpShadow.Cast.color.a:0.000}");
            }

            // Ultrawide: black bars past the art's edges.
            Hd2dBattleLook.ZoomOverride = 1f;
            Hd2dBattleLook.LeanOverride = 0f;
            yield return ctx.Frames(2);
            // Half-size renders, at least 64x36, keep the bar scan cheap while following the
            // screen's aspect.
            int smallWidth = Mathf.Max(64, Screen.width / 2);
            int smallHeight = Mathf.Max(36, Screen.height / 2);
            SpriteRenderer art = GameObject.Find("Battle Background")?.GetComponent<SpriteRenderer>();
            // The art's bounds go to viewport x, then to pixel columns with a 2 px margin.
            // Example: artMin.x 0.1 at width 1280 gives 126, so columns 0 to 126 count as bar.
            Vector3 artMin = stage.StageCamera.WorldToViewportPoint(art.bounds.min);
            Vector3 artMax = stage.StageCamera.WorldToViewportPoint(art.bounds.max);
            int barLeft = Mathf.FloorToInt(artMin.x * smallWidth) - 2;
            int barRight = Mathf.CeilToInt(artMax.x * smallWidth) + 2;
            int barPixels = 0;
            int litBarPixels = 0;
            int barWorst = 0;
            // The bar area is scanned at no lean and at full lean each way, so a bar that lights
            // up during a lean is also caught.
            foreach (float lean in new[] { 0f, -fullLean, fullLean })
            {
                Hd2dBattleLook.LeanOverride = lean;
                Color32[] frame = RenderAlone(env, smallWidth, smallHeight);
                // Only the middle half of the rows is scanned, away from the top and bottom of the
                // frame.
                for (int row = smallHeight / 4; row < smallHeight * 3 / 4; row++)
                {
                    for (int col = 0; col < smallWidth; col++)
                    {
                        if (col > barLeft && col < barRight) continue;
                        Color32 pixel = frame[row * smallWidth + col];
                        // Brightness is the largest channel. Anything above 3 in a bar column
                        // counts as lit, and one lit pixel fails the check.
                        int bright = Mathf.Max((int)pixel.r, Mathf.Max((int)pixel.g, (int)pixel.b));
                        barPixels++;
                        barWorst = Mathf.Max(barWorst, bright);
                        if (bright > 3) litBarPixels++;
                    }
                }
            }
            ctx.Check(litBarPixels == 0,
                "past the art's edge (ultrawide) the screen is black bars, never stretched art, leaning or not",
                barPixels == 0
                    ? $"the art covers the screen ({Screen.width}x{Screen.height}): no bars"
                    : $"{barPixels} bar pixels at {Screen.width}x{Screen.height} (still, leaning left, leaning right), "
                      + $"{litBarPixels} lit (worst {barWorst}/255); art spans {artMin.x:0.000}-{artMax.x:0.000}");

            Hd2dBattleLook.LeanOverride = 0f;
            // LitSpan gives the first and last lit columns. Pushing in by at least 5% must leave
            // them exactly where they were.
            Vector2Int litRest = LitSpan(RenderAlone(env, smallWidth, smallHeight), smallWidth, smallHeight);
            Hd2dBattleLook.ZoomOverride = 1f + Mathf.Max(0.05f, look.Look.Zoom);
            Vector2Int litIn = LitSpan(RenderAlone(env, smallWidth, smallHeight), smallWidth, smallHeight);
            Hd2dBattleLook.ZoomOverride = 1f;
            float artLeft = Mathf.Max(0f, artMin.x * smallWidth);
            float artRight = Mathf.Min((float)smallWidth, artMax.x * smallWidth);
            // litRest.y is the index of the last lit column, so adding 1 gives its right boundary.
            // Example: art right at 1152.3 and last lit column 1151 gives 1152, within 1.5.
            bool barsMeetArt = Mathf.Abs(litRest.x - artLeft) <= 1.5f && Mathf.Abs(litRest.y + 1 - artRight) <= 1.5f;
            ctx.Check(barsMeetArt && litIn == litRest,
                "the bars meet the art's edges at rest and hold still while the camera pushes in",
                $"lit columns {litRest.x}-{litRest.y} of {smallWidth} at rest (art {artLeft:0.0}-{artRight:0.0}), "
                + $"{litIn.x}-{litIn.y} pushed in");

            // Runs only when both art edges are inside the viewport, with 0.005 to spare, so there
            // is an edge to inspect on each side.
            if (artMin.x > 0.005f && artMax.x < 0.995f)
            {
                Hd2dPostEffect post = env.GetComponent<Hd2dPostEffect>();
                // The post material is detached for these renders and put back in the finally
                // block even if a render throws.
                Material postMaterial = post.Material;
                // slide is how many pixels a full lean moves the art at this render size. It sets
                // how long a run of one colour must be to count as flat.
                float slide = fullLean * Hd2dBattleLook.FrameWidth((float)smallWidth / smallHeight) * smallWidth;
                int edgeRows = 0;
                int flatRows = 0;
                int longestRun = 0;
                post.Material = null;
                try
                {
                    foreach (int side in new[] { -1, 1 })
                    {
                        Hd2dBattleLook.LeanOverride = side * fullLean;
                        Color32[] frame = RenderAlone(env, smallWidth, smallHeight);
                        // The start column is one pixel inside the art's edge on each side.
                        int edge = side < 0
                            ? Mathf.CeilToInt(artMin.x * smallWidth - 0.5f) + 1
                            : Mathf.FloorToInt(artMax.x * smallWidth - 0.5f) - 1;
                        for (int row = Mathf.RoundToInt(smallHeight * 0.8f); row < smallHeight - 4; row++)
                        {
                            Color32 edgePixel = frame[row * smallWidth + edge];
                            int run = 1;
                            // Steps inward into the art from that edge: rightward for the left
                            // edge and leftward for the right edge. It counts pixels that match
                            // the edge colour exactly.
                            for (int col = edge - side; col >= 0 && col < smallWidth; col -= side)
                            {
                                Color32 next = frame[row * smallWidth + col];
                                if (next.r != edgePixel.r || next.g != edgePixel.g || next.b != edgePixel.b) break;
                                run++;
                            }
                            edgeRows++;
                            longestRun = Mathf.Max(longestRun, run);
                            // A row counts as flat when its run is about as wide as the slide.
                            // Example: slide 12 needs a run of 11 or more. At most a quarter of
                            // the rows may be flat.
                            if (run >= slide - 1f) flatRows++;
                        }
                    }
                }
                finally
                {
                    post.Material = postMaterial;
                }
                ctx.Check(slide >= 4f && flatRows <= edgeRows / 4,
                    "a lean on an ultrawide screen mirrors the art in at its edge, never smears its last column",
                    $"slide {slide:0.0} px at {smallWidth}x{smallHeight}; {flatRows} of {edgeRows} far-wall rows open on one colour "
                    + $"that wide (longest {longestRun} px)");
            }

            // Screenshots of the bars are saved only when the earlier scan found bar columns.
            if (barPixels > 0)
            {
                Hd2dBattleLook.LeanOverride = 0f;
                yield return ctx.Frames(2);
                yield return ctx.Screenshot("ultrawide_bars");
                Hd2dBattleLook.LeanOverride = -fullLean;
                yield return ctx.Frames(2);
                yield return ctx.Screenshot("ultrawide_lean");
            }
            Hd2dBattleLook.ZoomOverride = null;
            Hd2dBattleLook.LeanOverride = null;

            // Every backdrop brings its own look.
            Hd2dBattleLook.ZoomOverride = 1f;
            int suns = 0;
            float sunWorst = 0f;
            var swaying = new List<string>();
            foreach (string backdropName in Backdrops)
            {
                stage.SetBackground(backdropName);
                // Three frames give the new look time to load before its Id and shadows are read.
                yield return ctx.Frames(3);
                ctx.Check(look.Look != null && look.Look.Id == backdropName, backdropName + ": its own look",
                    look.Look?.Id ?? "none");
                if (look.Look != null && look.Look.Drift != 0f)
                    swaying.Add($"{backdropName} {look.Look.Drift}");
                // Without a floor, no cast shadow may stay enabled, and at least one contact
                // shadow must still be enabled.
                if (look.Look != null && !look.Look.Floor)
                {
                    int casting = look.Shadows.Count(sh => sh.Cast != null && sh.Cast.enabled);
                    ctx.Check(casting == 0 && look.Shadows.Any(sh => sh.Contact.enabled),
                        backdropName + ": no floor, so no cast shadows (contact shadows stay)", $"{casting} cast shadows");
                }
                yield return ctx.Screenshot("bg_" + backdropName);
                if (look.Look != null && look.Look.HasSun)
                {
                    // The sun's offset from the centre is scaled by the real aspect and compared
                    // with the look's offset scaled by an aspect capped at 16:9, then converted to
                    // pixels. Example: on a 21:9 screen, SunPosition.x 0.8 wants 0.533, so sun.x
                    // must be near 0.7286.
                    Vector4 sun = env.GetComponent<Hd2dPostEffect>().Material.GetVector("_Hd2dSun");
                    float aspect = (float)Screen.width / Screen.height;
                    float sunShown = (sun.x - 0.5f) * aspect;
                    float sunWanted = (look.Look.SunPosition.x - 0.5f) * Mathf.Min(aspect, 16f / 9f);
                    sunWorst = Mathf.Max(sunWorst, Mathf.Abs(sunShown - sunWanted) * Screen.height);
                    suns++;
                }
            }
            ctx.Check(swaying.Count == 0, "no backdrop sways the camera",
                swaying.Count == 0 ? $"{Backdrops.Length} backdrops" : string.Join(", ", swaying));
            ctx.Check(suns > 0 && sunWorst <= 0.5f, "the light keeps its spot on the art whatever the screen's width",
                $"{suns} lit backdrops at {Screen.width}x{Screen.height}, worst {sunWorst:0.00} px from its 16:9 spot");
            Hd2dBattleLook.ZoomOverride = null;
            // Goes back to the first backdrop so that the on-state checks after this point start
            // from a known look.
            stage.SetBackground(Backdrops[0]);
            yield return ctx.Frames(3);
            CheckOn(ctx, stage, look, backdrop, "back on the first backdrop");

            // Disabling the look restores the flat battle.
            look.enabled = false;
            yield return ctx.Frames(3);
            Camera battleCam = stage.StageCamera;
            // Each check after disabling is the reverse of a CheckOn condition: the look, its
            // camera, clear flags, culling, backdrop, shadows and shader globals.
            ctx.Check(!look.IsApplied && Hd2dBattleLook.Current == null, "disabled: the look stands down", null);
            ctx.Check(look.EnvironmentCamera != null && !look.EnvironmentCamera.enabled,
                "disabled: the HD-2D camera stops", null);
            ctx.Check(battleCam.clearFlags == CameraClearFlags.SolidColor,
                "disabled: the battle camera clears to its colour again", battleCam.clearFlags.ToString());
            // int.MinValue is bit 31 of the culling mask, which CheckOn treats as the set's layer.
            // It must be included again after disabling.
            ctx.Check((battleCam.cullingMask & int.MinValue) != 0 || battleCam.cullingMask == -1,
                "disabled: the battle camera's culling mask is back", battleCam.cullingMask.ToString());
            ctx.Check(backdrop != null && !backdrop.forceRenderingOff, "disabled: the flat backdrop draws again", null);
            ctx.Check(look.Shadows.All(s => s.Cast == null || !s.Cast.gameObject.activeInHierarchy),
                "disabled: no shadows show", null);
            ctx.Check(Shader.GetGlobalFloat("_Hd2dRim") == 0f && Shader.GetGlobalFloat("_Hd2dLightOn") == 0f,
                "disabled: the actors' HD-2D globals are zero", null);
            look.enabled = true;
            yield return ctx.Frames(3);
            CheckOn(ctx, stage, look, backdrop, "enabled again");

            // A real attack runs through the battle, and the on-state must still hold once it has
            // played out.
            yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK", true);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            yield return ctx.Wait(0.35f);
            yield return ctx.Screenshot("attack");
            yield return ctx.Wait(1.5f);
            CheckOn(ctx, stage, look, backdrop, "after the attack");
        }
        finally
        {
            // Restores every static this coroutine changed, plus DriftClock, so later harness
            // steps start from the defaults.
            Hd2dBattleLook.DriftEnabled = true;
            Hd2dBattleLook.DriftClock = null;
            Hd2dBattleLook.LeanOverride = null;
            Hd2dBattleLook.ZoomOverride = null;
        }
    }

    /// <summary>First and last columns lit in at least half of the middle rows.</summary>
    private static Vector2Int LitSpan(Color32[] pixels, int width, int height)
    {
        // The scan covers the middle half of the rows, starting at height / 4.
        int rows = height / 2;

        // A column is lit when at least half of those rows have a channel above 3. Example: height
        // 540 gives 270 rows, so 135 must be lit.
        bool Lit(int column)
        {
            int lit = 0;
            for (int row = height / 4; row < height / 4 + rows; row++)
            {
                Color32 pixel = pixels[row * width + column];
                if (Mathf.Max((int)pixel.r, Mathf.Max((int)pixel.g, (int)pixel.b)) > 3) lit++;
            }
            return lit * 2 >= rows;
        }

        // The right scan stops at left. If nothing is lit, the result is (width - 1, width - 1).
        int left = 0;
        while (left < width - 1 && !Lit(left)) left++;
        int right = width - 1;
        while (right > left && !Lit(right)) right--;
        return new Vector2Int(left, right);
    }

    /// <summary>The horizontal shift of b against a that matches the given rows best.</summary>
    private static int BestShift(Color32[] a, Color32[] b, int width, int rowFrom, int rowTo, int range)
    {
        // The error is the mean per-pixel sum of absolute RGB differences. A positive result means
        // b's content sits that many columns to the right of a.
        int bestShift = 0;
        double bestError = double.MaxValue;
        for (int shift = -range; shift <= range; shift++)
        {
            double error = 0d;
            int count = 0;
            for (int row = rowFrom; row <= rowTo; row++)
            {
                // Columns start and end `range` pixels in from the sides, so col + shift stays
                // inside the row for every tried shift.
                for (int col = range; col < width - range; col++)
                {
                    Color32 left = a[row * width + col];
                    Color32 right = b[row * width + col + shift];
                    error += Mathf.Abs(left.r - right.r) + Mathf.Abs(left.g - right.g) + Mathf.Abs(left.b - right.b);
                    count++;
                }
            }
            error /= Mathf.Max(1, count);
            // Strict less-than keeps the first, most negative, shift on a tie.
            if (error < bestError)
            {
                bestError = error;
                bestShift = shift;
            }
        }
        return bestShift;
    }

    /// <summary>Screen rectangle around the command menu's visible graphics.</summary>
    private static Rect MenuOnScreen(Camera cam)
    {
        Transform root = BattleView.Instance != null ? BattleView.Instance.CommandMenuRoot : null;
        // Rect.zero means no menu. The callers check width > 0 to tell that case apart.
        if (root == null || cam == null) return Rect.zero;
        float xMin = float.MaxValue;
        float yMin = float.MaxValue;
        float xMax = float.MinValue;
        float yMax = float.MinValue;
        var corners = new Vector3[4];
        foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(false))
        {
            // Disabled graphics and graphics with alpha 0.01 or less are left out, so the
            // rectangle covers only what can be seen.
            if (!graphic.enabled || graphic.color.a <= 0.01f) continue;
            graphic.rectTransform.GetWorldCorners(corners);
            foreach (Vector3 corner in corners)
            {
                Vector3 screen = cam.WorldToScreenPoint(corner);
                xMin = Mathf.Min(xMin, screen.x);
                yMin = Mathf.Min(yMin, screen.y);
                xMax = Mathf.Max(xMax, screen.x);
                yMax = Mathf.Max(yMax, screen.y);
            }
        }
        // If no graphic was counted, the mins stay above the maxes and the result is Rect.zero.
        return xMax < xMin ? Rect.zero : Rect.MinMaxRect(xMin, yMin, xMax, yMax);
    }

    /// <summary>The offsets of every panel the HUD insets fit to the backdrop.</summary>
    private static string PanelLayout(WorldBoundsHudInset[] insets)
    {
        // Reads the private targets array by reflection. If the field is missing or not a
        // RectTransform[], nothing is added and the result is an empty string.
        FieldInfo targetsField = typeof(WorldBoundsHudInset).GetField("targets",
            BindingFlags.Instance | BindingFlags.NonPublic);
        var parts = new List<string>();
        foreach (WorldBoundsHudInset inset in insets)
        {
            if (!(targetsField?.GetValue(inset) is RectTransform[] targets)) continue;
            foreach (RectTransform target in targets)
            {
                if (target == null) continue;
                // Offsets are rounded to one decimal, so this string is the value the push-in
                // check compares for equality.
                parts.Add(string.Format("{0}:{1:0.0},{2:0.0},{3:0.0},{4:0.0}", target.name,
                    target.offsetMin.x, target.offsetMin.y, target.offsetMax.x, target.offsetMax.y));
            }
        }
        return string.Join(" ", parts);
    }

    /// <summary>Renders one camera on its own into a temporary texture and reads it back.</summary>
    private static Color32[] RenderAlone(Camera camera, int width, int height)
    {
        // A temporary texture with a 24-bit depth buffer. The camera's own target and the active
        // texture are saved and restored around the render.
        RenderTexture target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
        RenderTexture previousTarget = camera.targetTexture;
        RenderTexture previousActive = RenderTexture.active;
        camera.targetTexture = target;
        camera.Render();
        camera.targetTexture = previousTarget;
        // ReadPixels reads from the active render texture, so the target has to be made active
        // before the read and the previous one restored after it.
        RenderTexture.active = target;
        var readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
        readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
        readback.Apply();
        RenderTexture.active = previousActive;
        RenderTexture.ReleaseTemporary(target);
        // The returned array has width * height entries, bottom row first. The readback texture is
        // destroyed once copied.
        Color32[] pixels = readback.GetPixels32();
        UnityEngine.Object.Destroy(readback);
        return pixels;
    }

    /// <summary>
    /// Records a numbered frame sequence of a first battle while the lean swings from the party to
    /// the enemies and back. It also writes each frame's time and checks the frame count and the
    /// lean's range.
    /// </summary>
    public static IEnumerator Film(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var stage = BattleStage.Current as SpriteBattleStage;
        Hd2dBattleLook look = stage != null ? stage.Hd2d : null;
        if (!ctx.Check(look != null && look.IsApplied, "the fight shows the HD-2D look", null)) yield break;

        // An optional backdrop id from the environment variable, trimmed, replaces the stage's
        // backdrop, and a note records how many moving areas its look has.
        string backdrop = System.Environment.GetEnvironmentVariable("RJ_FILM_BACKDROP");
        if (!string.IsNullOrWhiteSpace(backdrop))
        {
            stage.SetBackground(backdrop.Trim());
            yield return ctx.Frames(3);
            Hd2dMotion motion = look.Look?.Motion;
            ctx.Notes.Add("filming backdrop " + backdrop.Trim() + ": "
                          + (motion != null ? motion.Areas.Count + " moving area(s)" : "no motion"));
        }
        yield return ctx.WaitUntil(() => look.Lean == look.LeanTarget, 5f, "the first lean settles", true);

        var reel = new FilmReel(Path.Combine(ctx.OutDir, "film"));
        // The reel runs on the stage's coroutine runner for up to 16 s, alongside the steps below.
        stage.StartCoroutine(reel.Roll(16f));
        yield return ctx.Wait(1.2f);
        // After 1.2 s of a party turn, the lean should be on the party side.
        float leanFirst = look.Lean;
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK", true);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        // Waits up to 15 s for a negative lean target, which the final check reads as the enemy
        // side acting.
        yield return ctx.WaitUntil(() => look.LeanTarget < 0f, 15f, "someone on the enemy side acts", true);
        // Starts at 0, so only negative leans can lower the minimum.
        float leanLeast = 0f;
        float waited = 0f;
        // Samples the lean every frame for up to 4 s of unscaled time, ending once the target
        // turns positive and the lean has reached it.
        while (waited < 4f && (look.LeanTarget <= 0f || look.Lean != look.LeanTarget))
        {
            leanLeast = Mathf.Min(leanLeast, look.Lean);
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        yield return ctx.Wait(1.5f);
        reel.Stop();
        yield return ctx.Frames(2);

        // The times are written with the invariant culture and four decimals, one line per saved
        // frame, in the same folder as the frames.
        File.WriteAllLines(Path.Combine(ctx.OutDir, "film", "times.txt"),
            reel.Times.Select(t => t.ToString("0.0000", CultureInfo.InvariantCulture)));
        ctx.Check(reel.Times.Count >= 60, "filmed enough frames for a GIF", $"{reel.Times.Count} frames");
        // Compared against the full lean: the first reading must be above 20% of it and the
        // smallest below -20% of it.
        float fullLean = look.Look.Lean;
        ctx.Check(leanFirst > 0.2f * fullLean && leanLeast < -0.2f * fullLean,
            "the film shows the view leaning to the party, then across to the enemies",
            $"first {leanFirst:0.0000}, least {leanLeast:0.0000} of {fullLean:0.0000}");
    }

    /// <summary>World height of the sprite's lowest row with a visible pixel, and one texel's height.</summary>
    private static bool TryLowestPixelY(SpriteRenderer sr, out float worldY, out float texel)
    {
        // Returns false, with both outputs at 0, when there is no sprite or its texture can't be
        // read on the CPU.
        worldY = texel = 0f;
        Sprite sprite = sr != null ? sr.sprite : null;
        if (sprite == null || sprite.texture == null || !sprite.texture.isReadable) return false;
        Rect rect = sprite.textureRect;
        int textureWidth = sprite.texture.width;
        Color32[] pixels = sprite.texture.GetPixels32();
        // texel is the world height of one sprite pixel, which is 1 / pixelsPerUnit carried
        // through the renderer's transform.
        texel = Mathf.Abs(sr.transform.TransformVector(new Vector3(0f, 1f / sprite.pixelsPerUnit, 0f)).y);
        // Texture rows run bottom to top, so the first pixel with alpha above 25 is on the lowest
        // drawn row.
        for (int row = (int)rect.y; row < (int)(rect.y + rect.height); row++)
        {
            for (int col = (int)rect.x; col < (int)(rect.x + rect.width); col++)
            {
                if (pixels[row * textureWidth + col].a <= 25) continue;
                // Converts the texture row to local units, measured from the sprite's pivot and
                // corrected for the trimmed rect's offset.
                float localY = (row - rect.y + sprite.textureRectOffset.y - sprite.pivot.y) / sprite.pixelsPerUnit;
                worldY = sr.transform.TransformPoint(new Vector3(0f, localY, 0f)).y;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks everything the HD-2D look must have in place while it is on. The phase string says
    /// which moment the checks belong to.
    /// </summary>
    private static void CheckOn(HarnessContext ctx, SpriteBattleStage stage, Hd2dBattleLook look,
        SpriteRenderer backdrop, string phase)
    {
        Camera battleCam = stage.StageCamera;
        Camera envCam = look.EnvironmentCamera;
        ctx.Check(look.IsApplied && Hd2dBattleLook.Current == look, phase + ": the HD-2D look is showing", null);
        // A perspective environment camera with a lower depth draws before the battle camera, so
        // the set sits underneath the units.
        ctx.Check(envCam != null && envCam.enabled && !envCam.orthographic && envCam.depth < battleCam.depth,
            phase + ": a perspective camera films the set under the battle camera",
            envCam == null ? "none" : $"enabled {envCam.enabled}, depth {envCam.depth} vs {battleCam.depth}");
        ctx.Check(battleCam.clearFlags == CameraClearFlags.Depth && (battleCam.cullingMask & int.MinValue) == 0,
            phase + ": the battle camera clears only depth and skips the set's layer",
            $"{battleCam.clearFlags}, mask {battleCam.cullingMask}");
        // The backdrop must stay enabled with forceRenderingOff set, which keeps its bounds
        // available while it doesn't draw.
        ctx.Check(backdrop != null && backdrop.forceRenderingOff && backdrop.enabled,
            phase + ": the flat backdrop stops drawing but keeps its bounds (the HUD inset reads them)", null);

        int units = stage.Views.OfType<BattleActor>().Count(a => a != null && a.isActiveAndEnabled);
        // A shadow counts when it is visible, its contact is enabled and its cast alpha is above
        // zero. The count must equal the number of active actors.
        int shadows = look.Shadows.Count(s => s.Visible && s.Contact.enabled && s.Cast.color.a > 0f);
        ctx.Check(units > 0 && shadows == units, phase + ": every unit has a shadow", $"{shadows} of {units}");
        ctx.Check(Shader.GetGlobalFloat("_Hd2dRim") > 0f && Shader.GetGlobalFloat("_Hd2dLightOn") > 0f,
            phase + ": the actors' lit edge and scene light are on", null);

        Vector2 band = look.FocusBand;
        float feetLow = float.MaxValue;
        float feetHigh = float.MinValue;
        // Takes the lowest and highest feet, in viewport y, over shadows that have ground. If none
        // do, the band check falls back to its ordering and its 0-1 range.
        foreach (Hd2dUnitShadow shadow in look.Shadows.Where(s => s.HasGround))
        {
            float feet = battleCam.WorldToViewportPoint(shadow.HomeGround).y;
            feetLow = Mathf.Min(feetLow, feet);
            feetHigh = Mathf.Max(feetHigh, feet);
        }
        // The band must lie strictly within 0 to 1 and cover every foot, with 0.001 of slack at
        // each end.
        ctx.Check(band.x < band.y && band.x <= feetLow + 0.001f && band.y >= feetHigh - 0.001f
                  && band.x > 0f && band.y < 1f,
            phase + ": the sharp band covers every unit's feet",
            $"band {band.x:0.000}-{band.y:0.000}, feet {feetLow:0.000}-{feetHigh:0.000}");
    }

    internal static string Describe(List<(string name, float legs)> units)
    {
        // Gives name=value pairs with up to three decimals, joined by commas, for the check
        // details.
        return string.Join(", ", units.Select(u => string.Format("{0}={1:0.###}", u.name, u.legs)));
    }

    /// <summary>Saves a numbered frame every frame until stopped or out of time.</summary>
    private sealed class FilmReel
    {
        /// <summary>
        /// Frames go into this folder as frame_NNNN.jpg.
        /// </summary>
        private readonly string dir;
        private bool stopped;
        /// <summary>
        /// One entry per saved frame: the seconds from the start of Roll, on the unscaled clock.
        /// </summary>
        public readonly List<float> Times = new List<float>();

        public FilmReel(string dir)
        {
            this.dir = dir;
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// The flag is read at the top of the loop, so the frame already underway is saved before
        /// the loop ends.
        /// </summary>
        public void Stop()
        {
            stopped = true;
        }

        /// <summary>
        /// Yields first and then captures, so each frame is taken after that frame's update.
        /// </summary>
        public IEnumerator Roll(float maxSeconds)
        {
            float start = Time.unscaledTime;
            while (!stopped && Time.unscaledTime - start < maxSeconds)
            {
                yield return null;
                string frame = Path.Combine(dir, string.Format("frame_{0:0000}.jpg", Times.Count));
                // A null result from Capture is treated as success, and only then is a time added.
                // The file number is Times.Count, so after a failed capture the next frame reuses
                // that number.
                if (HarnessCapture.Capture(frame) == null)
                    Times.Add(Time.unscaledTime - start);
            }
        }
    }
}
