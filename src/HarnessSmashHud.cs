using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class HarnessSmashHud
{
    /// <summary>
    /// The same seed is passed to every scenario's StartNewRun.
    /// </summary>
    const string Seed = "harness-smash-hud";
    /// <summary>
    /// Screen pixels a graphic may reach past its plate before it counts as poking out.
    /// </summary>
    const float PokeTolerancePx = 3f;

    /// <summary>
    /// A scratch buffer for GetWorldCorners; it is reused for every plate and only read inside
    /// PixelsPerUnit.
    /// </summary>
    static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Shared across passes of one scenario and cleared at each scenario's start; any entry fails
    /// its final check.
    /// </summary>
    static readonly List<string> PokeFindings = new List<string>();


    /// <summary>
    /// Usage: -harness smashhud   (a fight's command turn, the cursor moved
    /// down a command, the ability list, a foe picked and a later turn, with
    /// nothing poking out of its plate) and the classic HUD is back the next
    /// fight
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Over-head is a debug knob for looking at it; the harness sits on
        // CLASSIC and checks the bars' places, not the option's value.
        SmashHud.SetFoeChargeOverHead(false);
        // Findings from an earlier scenario would otherwise fail this one.
        PokeFindings.Clear();

        yield return Run(ctx);

        // The HUD is turned off before the check, so the classic HUD comes back even when pokes
        // were found.
        SmashHud.SetEnabled(false);
        ctx.Check(PokeFindings.Count == 0, "nothing pokes out of its plate",
            string.Join(" | ", PokeFindings));
    }

    /// <summary>The same walk with the CARD ability menu.</summary>
    public static IEnumerator CardScenario(HarnessContext ctx)
    {
        return WithMenu(ctx, SmashAbilityMenu.Style.Card);
    }

    /// <summary>...and with the OPEN ability menu, the same set of checks.</summary>
    public static IEnumerator OpenScenario(HarnessContext ctx)
    {
        return WithMenu(ctx, SmashAbilityMenu.Style.Open);
    }

    /// <summary>CARD on the handheld layout — the same walk.</summary>
    public static IEnumerator CardHandheldScenario(HarnessContext ctx)
    {
        return WithHandheldMenu(ctx, SmashAbilityMenu.Style.Card);
    }

    /// <summary>...and OPEN on the handheld layout.</summary>
    public static IEnumerator OpenHandheldScenario(HarnessContext ctx)
    {
        return WithHandheldMenu(ctx, SmashAbilityMenu.Style.Open);
    }

    static IEnumerator WithMenu(HarnessContext ctx, SmashAbilityMenu.Style style)
    {
        SmashAbilityMenu.SetChosen(style);
        // The Stats style is set back even when the walk stops early.
        try { yield return Scenario(ctx); }
        finally { SmashAbilityMenu.SetChosen(SmashAbilityMenu.Style.Stats); }
    }

    static IEnumerator WithHandheldMenu(HarnessContext ctx, SmashAbilityMenu.Style style)
    {
        SmashAbilityMenu.SetChosen(style);
        try { yield return HandheldScenario(ctx); }
        finally { SmashAbilityMenu.SetChosen(SmashAbilityMenu.Style.Stats); }
    }

    /// <summary>Usage: -harness smashhudoverhead   (the same scenario with the bar above the
    /// foe's head)</summary>
    public static IEnumerator OverHeadScenario(HarnessContext ctx)
    {
        SmashHud.SetFoeChargeOverHead(true);
        PokeFindings.Clear();

        yield return Run(ctx);

        SmashHud.SetEnabled(false);
        // The over-head knob goes back off so the scenarios after this one run on the under-sprite
        // layout.
        SmashHud.SetFoeChargeOverHead(false);
        ctx.Check(PokeFindings.Count == 0, "nothing pokes out of its plate",
            string.Join(" | ", PokeFindings));
    }

    /// <summary>
    /// Read by Run; set only while HandheldScenario is running.
    /// </summary>
    static bool handheld;
    /// <summary>
    /// The layout the player had before the handheld switch, restored when HandheldScenario ends.
    /// </summary>
    static string keptLayout;

    /// <summary>
    /// Usage: -harness smashhudhandheld   (the whole walk on the handheld layout)
    /// </summary>
    public static IEnumerator HandheldScenario(HarnessContext ctx)
    {
        handheld = true;
        try { yield return Scenario(ctx); }
        finally
        {
            handheld = false;
            // keptLayout stays null when Run stopped before the switch, and then the setting is
            // left as it was.
            if (MasterSettings.Instance != null && keptLayout != null)
                MasterSettings.Instance.gameplayOptions.uiLayout = keptLayout;
        }
    }

    /// <summary>A chameleon and its clone both charging their tongue, shot
    /// on the smash HUD.</summary>
    public static IEnumerator ChameleonPairScenario(HarnessContext ctx)
    {
        return ChameleonPair(ctx, true);
    }

    /// <summary>...and the same pair on the classic HUD.</summary>
    public static IEnumerator ChameleonPairClassicScenario(HarnessContext ctx)
    {
        return ChameleonPair(ctx, false);
    }

    static IEnumerator ChameleonPair(HarnessContext ctx, bool smash)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        SmashHud.SetEnabled(smash);
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        // The same party built through floor 4 is used by every scenario here.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        try
        {
            yield return HarnessFlows.EnterFormation(ctx, "sting_chameleon");
            if (!ctx.Passed) yield break;

            var bc = BattleController.Instance;
            bool BothCharging()
            {
                var chameleons = bc.enemyUnits.Cast<BattleUnit>()
                    .Where(u => u.IsAlive() && u.UnitName.Contains("Chameleon")).ToList();
                // The pair is a chameleon and its clone: at least two live foes with "Chameleon"
                // in the name, all charging the tongue.
                return chameleons.Count >= 2
                    && chameleons.All(u => u.PendingCharge != null && u.PendingCharge.Id == "sting_chameleon_tongue");
            }

            // DEF through the turns until both chameleons are charging the
            // tongue, then shoot the pair with and without their readouts.
            bool seen = false;
            // At most 16 turns; the loop also stops if the fight ends or a wait fails, and then
            // the check below fails unless the pair was seen.
            for (int turn = 0; turn < 16 && ctx.Passed; turn++)
            {
                yield return ctx.WaitUntil(() => HarnessFlows.BattleOver()
                    || HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting, 30f, "a member's turn comes up");
                if (!ctx.Passed || HarnessFlows.BattleOver()) break;
                // Gives the HUD time to settle before the charge state is read and shot.
                yield return ctx.Wait(0.6f);
                if (BothCharging())
                {
                    seen = true;
                    foreach (var caption in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
                    {
                        // Only the strip's own caption, named "Text" under "ChargeBar", is logged.
                        if (!caption.isActiveAndEnabled || caption.transform.parent == null
                            || caption.transform.parent.name != "ChargeBar" || caption.name != "Text")
                            continue;
                        var mat = caption.fontSharedMaterial;
                        ctx.Log(string.Format(
                            "caption '{0}' font {1} mat {2} shader {3} outline {4} underlay {5} renderer {6} type {7} parent {8}",
                            caption.text,
                            caption.font?.name,
                            mat?.name,
                            mat?.shader?.name,
                            mat != null && mat.HasProperty(ShaderUtilities.ID_OutlineWidth)
                                ? mat.GetFloat(ShaderUtilities.ID_OutlineWidth) : -1f,
                            mat?.IsKeywordEnabled("UNDERLAY_ON"),
                            caption.GetComponent<Renderer>()?.sharedMaterial?.name,
                            caption.GetType().Name,
                            caption.transform.parent.name));
                    }
                    yield return ctx.Screenshot(smash ? "chameleons_smash" : "chameleons_classic");
                    yield return HideFoeReadouts();
                    yield return ctx.Screenshot(smash ? "chameleons_bare" : "chameleons_classic_bare");
                    break;
                }
                var unit = bc.currentUnit;
                // The cursor walk is logged once, on the first turn only.
                if (turn == 0)
                {
                    // Log where the cursor goes as Down is pressed.
                    var walk = new List<string>();
                    for (int step = 0; step < 6; step++)
                    {
                        walk.Add((BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour)?.name ?? "nothing");
                        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
                    }
                    ctx.Log("Down walk: " + string.Join(" > ", walk));
                }
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                // DEF is done once the turn moves on, the unit's turn ends, or a target prompt
                // opens, which is then confirmed.
                yield return ctx.WaitUntil(() => bc.currentUnit != unit || !bc.isTakingTurn
                    || bc.IsTargetSelecting, 10f, "DEF takes the turn");
                if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            ctx.Check(seen, "the chameleon and its clone both charge Chameleon Tongue");
        }
        finally
        {
            // The classic HUD is restored however the scenario ends.
            SmashHud.SetEnabled(false);
        }
    }

    /// <summary>
    /// Usage: -harness smashhudfoerow   (several foes, each readout row under its
    /// sprite, the see-through copies, a kill and a raise)
    /// </summary>
    public static IEnumerator FoeRowScenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        SmashHud.SetFoeChargeOverHead(false);
        SmashHud.SetEnabled(true);
        // Hold the see-through half of the plates hidden while this first
        // look is taken — otherwise a frame between the plate surfacing and
        // the behind-the-model ghosts waking captures both at once.
        UnderBarGhost.SetShown(false);
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        try
        {
            yield return HarnessFlows.EnterFormation(ctx, "four_soldiers_two_bulldogs");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            // Lets plates and rings reach their place before anything is measured.
            yield return ctx.Wait(0.8f);

            var bc = BattleController.Instance;
            var foes = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
            ctx.Check(foes.Count >= 4, "a fight with several foes", foes.Count.ToString());

            // Every foe's readout sits under its sprite's middle in one row:
            // the HP number, the name, then the ring, left to right. The ring
            // is measured by its radius, not by its mesh's bounds.
            foreach (var foe in foes)
            {
                var view = BattleStage.ViewFor(foe) as BattleActor;
                var bars = view?.WorldBars;
                var chargeRing = view?.transform.Find("UnderAnchor/ChargeBar/Ring")?.GetComponent<MeshRenderer>();
                bool present = bars?.Text != null && bars.Value != null && chargeRing != null;
                ctx.Check(present, foe.UnitName + " has a name, an HP number and a ring");
                if (!present) continue;

                var nameGlyphs = Glyphs(bars.Text);
                var hpGlyphs = Glyphs(bars.Value);
                var sprite = view.spriteRenderer.bounds;
                var ringGlyphs = Circle(view, chargeRing);
                // Each piece is checked below the sprite's middle; the name by its top edge, the
                // ring and HP number by their centres.
                ctx.Check(nameGlyphs.max.y < sprite.center.y
                          && ringGlyphs.center.y < sprite.center.y
                          && hpGlyphs.center.y < sprite.center.y,
                    foe.UnitName + "'s readout sits under it",
                    $"name y {nameGlyphs.center.y:0.00}, "
                    + $"ring y {ringGlyphs.center.y:0.00}, "
                    + $"sprite centre {sprite.center.y:0.00}");
                // 0.005 world units of slack, so pieces that touch still count as in order.
                ctx.Check(hpGlyphs.max.x <= nameGlyphs.min.x + 0.005f
                          && nameGlyphs.max.x <= ringGlyphs.min.x + 0.005f,
                    foe.UnitName + ": HP, then name, then ring, left to right",
                    $"HP ..{hpGlyphs.max.x:0.00}, name {nameGlyphs.min.x:0.00}..{nameGlyphs.max.x:0.00}, "
                    + $"ring {ringGlyphs.min.x:0.00}..");
                // The countdown ticket is the foe's round telegraphed the way
                // its command is named: the action's own noun (Ability, Attack,
                // Guard, a skill...), left of the ring and on top of the strip.
                TMP_Text intentText = view.transform
                    .Find("UnderAnchor/ChargeBar/Intent")?.GetComponent<TMP_Text>();
                // No tab text means no intent to place; the level check then covers only the ring
                // and name.
                Bounds? intentGlyphs = intentText == null || string.IsNullOrEmpty(intentText.text)
                    ? (Bounds?)null : Glyphs(intentText);
                ctx.Check(ringGlyphs.center.y > nameGlyphs.center.y
                          && (!intentGlyphs.HasValue
                              || Mathf.Abs(ringGlyphs.center.y - intentGlyphs.Value.center.y)
                                 < ringGlyphs.size.y * 0.25f),
                    foe.UnitName + "'s ring sits level with its intent tab",
                    $"ring y {ringGlyphs.center.y:0.000}, name y {nameGlyphs.center.y:0.000}, "
                    + $"intent y {intentGlyphs?.center.y:0.000}");
                var timer = view.transform.Find("UnderAnchor/ChargeBar/Value");
                ctx.Check(timer != null
                          && Vector2.Distance(timer.position, ringGlyphs.center) < ringGlyphs.size.y * 0.15f,
                    foe.UnitName + "'s countdown is in its ring's middle",
                    timer == null ? "none"
                    : $"{timer.position} vs {ringGlyphs.center}");
                // The row runs from the HP number's left edge to the ring's right edge; its middle
                // must be within a quarter of the sprite's width of the sprite's centre.
                float barMiddle = (hpGlyphs.min.x + ringGlyphs.max.x) * 0.5f;
                ctx.Check(Mathf.Abs(barMiddle - sprite.center.x) < sprite.size.x * 0.25f,
                    foe.UnitName + "'s row is centred under it",
                    $"row middle {barMiddle:0.00}, sprite {sprite.center.x:0.00}");
                ctx.Check(ringGlyphs.size.y < 0.07f,
                    foe.UnitName + "'s ring is small",
                    $"ring {ringGlyphs.size.y:0.000} across, "
                    + $"sprite {sprite.size.y:0.00} high");
                var plate = view.transform.Find("UnderAnchor/ChargeBar")
                    .GetComponent<RingTimer>().PlateWorld;
                // The strip must start at or before the HP number and end after the name, but less
                // than a ring's width past it; HP to ring together must fit within 0.31 world
                // units.
                ctx.Check(plate.width > 0f
                          && plate.xMin <= hpGlyphs.min.x && plate.xMax >= nameGlyphs.max.x
                          && plate.xMax < nameGlyphs.max.x + ringGlyphs.size.x
                          && ringGlyphs.max.x - plate.xMin <= 0.31f,
                    foe.UnitName + "'s strip holds its HP and name, ends after the name, and with the ring fits its column",
                    $"strip {plate.xMin:0.000}..{plate.xMax:0.000}, "
                    + $"ring {ringGlyphs.min.x:0.000}..{ringGlyphs.max.x:0.000}");
                // The strip's own caption is off and the white copy on top of
                // the tab is the caption.
                var own = view.transform.Find("UnderAnchor/ChargeBar/Text")?.GetComponent<TMP_Text>();
                var tab = view.transform.Find("UnderAnchor/ChargeBar/Intent")?.GetComponent<TMP_Text>();
                ctx.Check(own != null && !own.enabled,
                    foe.UnitName + "'s own caption is off (the tab shows a white copy)");
                if (ctx.Check(tab != null && tab.isActiveAndEnabled
                        && !string.IsNullOrEmpty(tab.text) && tab.text == own?.text,
                    foe.UnitName + "'s intent tab says what it's charging", tab?.text))
                {
                    // The noun sits above the strip, left of the ring: it ends
                    // by the ring's left edge, within one ring's width of it.
                    var intentGlyphsNow = Glyphs(tab);
                    var strip = view.transform.Find("UnderAnchor/ChargeBar")
                        .GetComponent<RingTimer>().PlateWorld;
                    ctx.Check(intentGlyphsNow.min.y > strip.yMax
                              && intentGlyphsNow.max.x <= ringGlyphs.min.x + 0.003f
                              && intentGlyphsNow.max.x > ringGlyphs.min.x - ringGlyphs.size.x,
                        foe.UnitName + "'s intent (" + tab.text + ") sits on top of its strip, ending by the ring",
                        $"intent {intentGlyphsNow.min.x:0.000}..{intentGlyphsNow.max.x:0.000} from y "
                        + $"{intentGlyphsNow.min.y:0.000}, strip top {strip.yMax:0.000}, "
                        + $"ring x {ringGlyphs.center.x:0.000}");
                    ctx.Check(tab.color.r > 0.95f && tab.color.g > 0.95f && tab.color.b > 0.95f,
                        foe.UnitName + "'s intent is white on its tab");
                }
            }
            // And the foes stood side by side don't have their rows on top
            // of each other.
            var glyphRows = foes.Select(f =>
            {
                var a = BattleStage.ViewFor(f) as BattleActor;
                var row = Glyphs(a.WorldBars.Text);
                row.Encapsulate(Glyphs(a.WorldBars.Value));
                var strip = a.transform.Find("UnderAnchor/ChargeBar")
                    ?.GetComponent<RingTimer>();
                if (strip != null && strip.PlateWorld.width > 0f)
                {
                    // The strip's corners are put in at the row's own depth so only x and y grow.
                    row.Encapsulate(new Vector3(strip.PlateWorld.xMin, strip.PlateWorld.yMin, row.center.z));
                    row.Encapsulate(new Vector3(strip.PlateWorld.xMax, strip.PlateWorld.yMax, row.center.z));
                }
                var ring = a.transform.Find("UnderAnchor/ChargeBar/Ring")
                    ?.GetComponent<MeshRenderer>();
                if (ring != null) row.Encapsulate(Circle(a, ring));
                return (name: f.UnitName, bounds: row);
            }).ToList();
            var overlaps = new List<string>();
            for (int i = 0; i < glyphRows.Count; i++)
                for (int j = i + 1; j < glyphRows.Count; j++)
                {
                    var (aName, a) = glyphRows[i];
                    var (bName, b) = glyphRows[j];
                    // Two rows count as overlapping only when they are at about the same height
                    // (centres within half the shorter row) and their x spans cross.
                    if (Mathf.Abs(a.center.y - b.center.y) < Mathf.Min(a.size.y, b.size.y) * 0.5f
                        && a.min.x < b.max.x && b.min.x < a.max.x)
                        overlaps.Add($"{aName} {a.min.x:0.00}..{a.max.x:0.00} / "
                            + $"{bName} {b.min.x:0.00}..{b.max.x:0.00}");
                }
            ctx.Check(overlaps.Count == 0, "side-by-side foes' rows don't overlap",
                string.Join("; ", overlaps));

            // Back Row Bars off: that is the shipped look — each bar stops at its
            // sprite, both of them fully drawn. No pass-through copies on.
            var drawnActors = UnityEngine.Object.FindObjectsByType<BattleActor>(FindObjectsSortMode.None)
                .Where(a => a.spriteRenderer != null && a.spriteRenderer.enabled
                         && a.Unit != null && a.Unit.IsAlive()).ToList();
            // The highest sort order of any drawn live body; with Back Row Bars on, the ring
            // copies must draw above it.
            int highestBody = drawnActors.Max(a => a.spriteRenderer.sortingOrder);
            foreach (var foe in foes)
            {
                var a = BattleStage.ViewFor(foe) as BattleActor;
                var ringMesh = a.transform.Find("UnderAnchor/ChargeBar/Ring")
                    .GetComponent<MeshRenderer>();
                int body = a.spriteRenderer.sortingOrder;
                // Off, the ring sorts just above its own body (less than 10 orders over), so a
                // nearer body can still hide it.
                ctx.Check(ringMesh.sortingOrder > body
                          && ringMesh.sortingOrder < body + 10,
                    "Back Row Bars off: " + foe.UnitName + "'s ring sorts with its own body",
                    $"ring {ringMesh.sortingOrder}, body {body}");
                var ghosts = a.transform.Find("UnderAnchor").GetComponentsInChildren<UnderBarGhost>(true);
                ctx.Check(ghosts.Length == 2 && ghosts.All(g => !g.Showing),
                    "Back Row Bars off: " + foe.UnitName + "'s see-through copies are hidden",
                    $"{ghosts.Length} copies, {ghosts.Count(g => g.Showing)} showing");
            }
            yield return ctx.Screenshot("foe_row_back_row_off");

            // Back Row Bars on: each readout gets a second copy, drawn as if the
            // model weren't in the way, at half strength, the ring
            // above every body.
            UnderBarGhost.SetShown(true);
            // On the frame a plate surfaces the plate's own readout is off for a
            // beat; the ghosts' look is checked with that gap behind them.
            yield return ctx.Wait(0.2f);
            foreach (var foe in foes)
            {
                var a = BattleStage.ViewFor(foe) as BattleActor;
                var ghosts = a.transform.Find("UnderAnchor").GetComponentsInChildren<UnderBarGhost>(true);
                ctx.Check(ghosts.Length == 2 && ghosts.All(g => g.Showing),
                    "Back Row Bars on: " + foe.UnitName + "'s HP and ring copies show",
                    $"{ghosts.Count(g => g.Showing)} of {ghosts.Length}");
                var ringCopy = a.transform.Find("UnderAnchor/ChargeBarGhost/Bar/Ring")
                    ?.GetComponent<MeshRenderer>();
                ctx.Check(ringCopy != null
                          && ringCopy.sortingOrder > highestBody
                          && Mathf.Abs(ringCopy.material.color.a - 0.5f) < 0.01f,
                    "Back Row Bars on: " + foe.UnitName + "'s ring copy draws over every body at half strength",
                    $"copy {ringCopy?.sortingOrder} vs bodies up to {highestBody}, "
                    + $"alpha {ringCopy?.material.color.a:0.00}");
            }
            yield return ctx.Screenshot("foe_row_back_row_on");

            // The foes with their readouts hidden.
            yield return HideFoeReadouts();
            yield return ctx.Screenshot("foes_bare");
            // Restore the readouts for the kill check below.
            foreach (var actor in UnityEngine.Object.FindObjectsByType<BattleActor>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (actor.Unit != null && actor.Unit.IsEnemy && actor.underAnchor != null)
                    actor.underAnchor.gameObject.SetActive(true);
            // One frame for the readouts switched back on to become active.
            yield return null;

            // A kill takes the foe's whole readout: the ring and its
            // see-through copy both.
            var victim = foes[0];
            var victimActor = BattleStage.ViewFor(victim) as BattleActor;
            var victimRing = victimActor.transform.Find("UnderAnchor/ChargeBar");
            var victimGhost = victimActor.transform.Find("UnderAnchor/ChargeBarGhost/Bar");
            bc.KillUnit(victim);
            // Two frames for the kill to reach the readout.
            yield return null;
            yield return null;
            ctx.Check(!victimRing.gameObject.activeInHierarchy
                      && !victimGhost.gameObject.activeInHierarchy,
                victim.UnitName + "'s ring and its copy go the moment it falls",
                $"ring {victimRing.gameObject.activeInHierarchy}, "
                + $"copy {victimGhost.gameObject.activeInHierarchy}");
            // Logged only; whether the body is still drawn at this point is not checked.
            ctx.Log($"{victim.UnitName}'s sprite still drawn then: "
                + $"{victimActor.spriteRenderer.enabled && victimActor.gameObject.activeInHierarchy}");
            // And a foe left behind still has its own.
            var stillUp = foes.Skip(1)
                .Select(f => (BattleStage.ViewFor(f) as BattleActor)
                    ?.transform.Find("UnderAnchor/ChargeBar"))
                .ToList();
            ctx.Check(stillUp.All(r => r != null && r.gameObject.activeInHierarchy), "the other foes keep their rings");

            // Raised again, its readout comes back.
            victim.CurrHP = victim.MaxHP;
            yield return null;
            yield return null;
            ctx.Check(victimRing.gameObject.activeInHierarchy,
                victim.UnitName + "'s ring comes back when it's raised");
        }
        finally
        {
            // The ghosts and the HUD go off however the scenario ends.
            UnderBarGhost.SetShown(false);
            SmashHud.SetEnabled(false);
        }
    }

    static Bounds Circle(BattleActor actor, MeshRenderer ring)
    {
        var timer = actor.transform.Find("UnderAnchor/ChargeBar")
            ?.GetComponent<RingTimer>();
        // Without a RingTimer the radius is 0 and the bounds shrink to a point at the ring.
        float r = timer != null ? timer.RadiusWorld : 0f;
        // The ring is bounded by the timer's world radius, not by its mesh bounds, so a mesh with
        // padding doesn't widen the checks.
        return new Bounds(ring.transform.position, new Vector3(r * 2f, r * 2f, 0f));
    }

    static Bounds Glyphs(TMP_Text text)
    {
        // The mesh is forced so textBounds holds the current text, even when its value changed
        // this frame.
        text.ForceMeshUpdate(true);
        var b = text.textBounds;
        var t = text.transform;
        var min = t.TransformPoint(b.min);
        var max = t.TransformPoint(b.max);
        // The box is rebuilt from the two transformed corners; under a flipped or rotated
        // transform min and max may swap, and Encapsulate puts them back in order.
        var world = new Bounds((min + max) * 0.5f, Vector3.zero);
        world.Encapsulate(min);
        world.Encapsulate(max);
        return world;
    }

    /// <summary>
    /// Usage: -harness smashhudhud   (a classic fight, then the same with every
    /// canvas and every readout hidden)
    /// </summary>
    public static IEnumerator HudBareScenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // The classic HUD, so the bare shot shows the plain sprite stage.
        SmashHud.SetEnabled(false); // this scenario is about the sprite stage
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        // Two turns of DEF, then the third member's turn is the one shot.
        for (int turn = 0; turn < 3 && ctx.Passed; turn++)
        {
            yield return ctx.WaitUntil(() => HarnessFlows.BattleOver()
                || HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting, 30f, "a member's turn comes up");
            if (!ctx.Passed || HarnessFlows.BattleOver()) yield break;
            yield return ctx.Wait(0.6f);
            // The third turn breaks before DEF, so it is the one shot.
            if (turn == 2) break;
            var unit = bc.currentUnit;
            yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
            yield return ctx.WaitUntil(() => bc.currentUnit != unit || !bc.isTakingTurn
                || bc.IsTargetSelecting, 10f, "DEF takes the turn");
            if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }

        yield return ctx.Screenshot("hud_classic");
        foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            if (canvas.isRootCanvas) canvas.enabled = false;
        foreach (var actor in UnityEngine.Object.FindObjectsByType<BattleActor>(FindObjectsSortMode.None))
            if (actor.underAnchor != null)
                actor.underAnchor.gameObject.SetActive(false);
        // Two frames so the hidden canvases and readouts are gone before the shot.
        yield return null;
        yield return null;
        yield return ctx.Screenshot("hud_bare");
    }

    /// <summary>Switches off every foe's readout, leaving the backdrop and
    /// the bodies in the field.</summary>
    static IEnumerator HideFoeReadouts()
    {
        foreach (var actor in UnityEngine.Object.FindObjectsByType<BattleActor>(FindObjectsSortMode.None))
            if (actor.Unit != null && actor.Unit.IsEnemy && actor.underAnchor != null)
                actor.underAnchor.gameObject.SetActive(false);
        // Two frames so the readouts have left the screen before the caller's shot.
        yield return null;
        yield return null;
    }

    static IEnumerator Run(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        if (handheld)
        {
            keptLayout = MasterSettings.Instance.gameplayOptions.uiLayout;
            // The layout is switched after StartNewRun, so the run starts on the player's own
            // layout.
            MasterSettings.Instance.gameplayOptions.uiLayout = "handheld";
            ctx.Check(HandheldUi.Active, "the handheld layout is on");
        }
        SmashHud.SetEnabled(true);
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var expedition = ExpeditionState.Instance;
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        expedition.Inventory.Add("potion", 3);
        expedition.Inventory.Add("ether", 2);
        // Every member learns the same five actives, so the ability list has entries for the shot
        // and the poke check.
        foreach (var member in expedition.party.PartyMembers)
            foreach (var abilityId in new[] { "fireball", "ice_shard", "cure", "protect", "drain" })
                member.LearnActive(abilityId);

        yield return HarnessFlows.EnterFormation(ctx, "four_soldiers_two_bulldogs");
        if (!ctx.Passed) yield break;

        // The first member's turn: everything shows and nothing pokes out.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        CheckEverythingShows(ctx);
        CheckNothingPokesOut(ctx, "command turn");
        yield return ctx.Screenshot("smash_commands");

        // Move the cursor down one command: exactly one tile is lit, and the
        // shot shows it travelling down the grid.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.Wait(0.3f);
        var lit = BattleView.Instance.CommandMenuRoot.GetComponentsInChildren<CommandButton>(true)
            .Where(c => c.isActiveAndEnabled)
            .Where(c =>
            {
                var t = c.transform.Find("Tile") as RectTransform;
                // A lit tile is the one scaled above 1.01.
                return t != null && t.localScale.x > 1.01f;
            }).Select(c => c.name).ToList();
        ctx.Check(lit.Count == 1, "exactly one command tile is lit", string.Join(", ", lit));
        yield return ctx.Screenshot("smash_cursor_moved");

        // ABILITY's plates are the mode's other button style.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ABILITY");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("smash_ability_list");
        CheckNothingPokesOut(ctx, "ability list");

        // Back out and attack one foe.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting, 5f, "Attack asks for a target");
        // Cancel from the ability list is expected to land back on the command grid; ATTACK is
        // activated from there, and the wait gives the grid time to settle before it is looked up.
        if (!ctx.Passed) yield break;
        // The hovered foe's plate is framed in white.
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("smash_target");
        var hovered = UnityEngine.Object.FindObjectsByType<LowerEntryUI>(FindObjectsSortMode.None)
            .Where(e => e.Hovered && e.LinkedUnit != null && e.LinkedUnit.IsEnemy).ToList();
        ctx.Check(hovered.Count > 0 && hovered.All(e =>
        {
            var p = e.transform.Find("Plate")?.GetComponent<SlantedPlate>();
            // The exact white border marks the hovered plate.
            return p != null && p.BorderColor == Color.white;
        }), "the aimed-at foe's plate has a white edge",
            string.Join(", ", hovered.Select(e => e.LinkedUnit.UnitName)));
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // A couple more Attack turns, then the later turn is checked and shot.
        for (int turn = 2; turn <= 4; turn++)
        {
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            if (turn == 4)
            {
                CheckEverythingShows(ctx);
                CheckNothingPokesOut(ctx, "later turn");
                yield return ctx.Screenshot("smash_later_turn");
                // Flipping back to classic mid-fight must wait for the next
                // fight.
                SmashHud.SetEnabled(false);
                yield return ctx.Wait(0.2f);
                // Right after the switch the HUD is still on but no longer enabled, so it only
                // changes at the next fight.
                ctx.Check(SmashHud.On && !SmashHud.Enabled,
                    "flipping to CLASSIC mid-fight waits for the next fight");
                break;
            }
            yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting, 5f, $"turn {turn}: Attack asks for a target");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.2f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }
    }

    /// <summary>
    /// For every drawn plate, measures how far the graphics under it reach
    /// past its outline. Children clipped by a Mask or a RectMask2D are cut
    /// back to it first (or skipped when clipped away entirely). Anything
    /// more than a few screen pixels out is logged with its path and counted
    /// against the scenario.
    /// </summary>
    static void CheckNothingPokesOut(HarnessContext ctx, string when)
    {
        var findings = new List<(float px, string text)>();
        // Inactive plates are excluded at the search; disabled ones are filtered just below by
        // isActiveAndEnabled.
        foreach (var plate in UnityEngine.Object.FindObjectsByType<SlantedPlate>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // A see-through plate (alpha under 0.05) still counts when it draws a visible border,
            // and then only children whose rect centre lies inside it are measured against it.
            bool clear = plate.color.a < 0.05f;
            if (!plate.isActiveAndEnabled || plate.name == "Glow") continue;
            if (clear && (plate.Border <= 0f || plate.BorderColor.a < 0.05f)) continue;
            if (plate.GetComponent<Mask>() != null) continue;
            // Among filled plates, only the first sibling is treated as the backing plate; later
            // filled siblings are layers drawn on top of it.
            if (!clear && plate.transform.GetSiblingIndex() != 0) continue;
            // Rotated plates and the Highlight are skipped; the overshoot below is measured in the
            // plate's own unrotated rect space.
            if (Mathf.Abs(Mathf.DeltaAngle(plate.rectTransform.localEulerAngles.z, 0f)) > 0.01f
                || plate.name == "Highlight") continue;

            // A plate with children owns them; a leaf plate is a background for its siblings, so
            // its parent becomes the owner.
            var owner = plate.transform.childCount > 0 ? plate.transform : plate.transform.parent;
            if (owner == null) continue;
            // When the plate sits under a "Background" node, the real content is the Background's
            // siblings, so ownership moves one level up.
            if (owner.name == "Background" && owner.parent != null) owner = owner.parent;

            // Overshoot comes in the plate's local units and is turned into screen pixels, so
            // PokeTolerancePx (3) holds the same at any canvas scale or camera.
            float pixelsPerUnit = PixelsPerUnit(plate);
            foreach (var g in owner.GetComponentsInChildren<Graphic>(false))
            {
                // Glow, Tint, Sticker and Tab, and their children below, are meant to reach past
                // the plate and are never counted.
                if (g == plate || !g.isActiveAndEnabled
                    || g.name == "Glow" || g.name == "Tint" || g.name == "Sticker" || g.name == "Tab")
                    continue;
                var parent = g.transform.parent;
                if (parent != null && (parent.name == "Sticker" || parent.name == "Tab")) continue;
                // A portrait is only measured when its parent masks it; an unmasked portrait is
                // left out.
                if (g.name == "Portrait" && g.transform.parent.GetComponent<Mask>() == null) continue;
                var otherPlate = g as SlantedPlate;
                // A faint inner plate, or a sibling "Plate" beside this one, is its own outline,
                // not content that pokes out.
                if (otherPlate != null
                    && (otherPlate.color.a < 0.05f
                        || (g.transform.parent == plate.transform.parent && g.name == "Plate")))
                    continue;
                // Text is exempt from this alpha test: a TMP label's colour can read
                // near-transparent while its glyphs still draw.
                if (!(g is TMP_Text) && g.color.a * g.canvasRenderer.GetAlpha() < 0.05f) continue;
                if (clear)
                {
                    var centre = plate.rectTransform.InverseTransformPoint(
                        g.rectTransform.TransformPoint(g.rectTransform.rect.center));
                    if (!plate.rectTransform.rect.Contains(centre)) continue;
                }
                if (!Drawn(g, out var points) || !ClipToMasks(g.transform, owner, points)) continue;

                // The worst point sets the graphic's overshoot; 0 means every point sits within
                // the plate's outline.
                float overshoot = 0f;
                foreach (var point in points)
                    overshoot = Mathf.Max(overshoot,
                        plate.Overshoot(plate.rectTransform.InverseTransformPoint(point)));
                // Worked example: 0.8 units over at 5 px per unit gives 4 px, which is over the 3
                // px tolerance and is logged.
                float px = overshoot * pixelsPerUnit;
                if (px > PokeTolerancePx)
                    findings.Add((px, $"{PathUnder(g.transform, owner)} out of {owner.name}'s {plate.name} by {px:0}px"));
            }
        }

        // Same-text findings from plates found twice collapse under Distinct; at most the 40 worst
        // go to the log, while the count still holds every finding.
        var worst = findings.OrderByDescending(p => p.px).Select(p => p.text).Distinct().Take(40).ToList();
        ctx.Log($"poke check ({when}): {findings.Count} — " + string.Join("; ", worst));
        if (findings.Count > 0)
            PokeFindings.Add($"{when}: {findings.Count} ({worst.FirstOrDefault()})");
    }

    /// <summary>The world points a graphic actually draws: each visible
    /// glyph's corners for text, the outline for a plate, and the drawn rect
    /// (aspect-fitted when the image keeps its aspect) for anything else.</summary>
    static bool Drawn(Graphic g, out List<Vector3> points)
    {
        points = new List<Vector3>();
        var rt = g.rectTransform;
        if (g is TMP_Text text)
        {
            // Blank text draws nothing and is not measured, whatever its rect is.
            if (string.IsNullOrWhiteSpace(text.text)) return false;
            // The mesh is forced so the character info matches the current text before its corners
            // are read.
            text.ForceMeshUpdate();
            var info = text.textInfo;
            for (int i = 0; i < info.characterCount; i++)
            {
                var ch = info.characterInfo[i];
                if (!ch.isVisible) continue;
                // All four corners of each visible glyph are taken, so an italic or slanted plate
                // edge is measured at each of them.
                points.Add(rt.TransformPoint(new Vector3(ch.bottomLeft.x, ch.bottomLeft.y)));
                points.Add(rt.TransformPoint(new Vector3(ch.topRight.x, ch.topRight.y)));
                points.Add(rt.TransformPoint(new Vector3(ch.bottomLeft.x, ch.topRight.y)));
                points.Add(rt.TransformPoint(new Vector3(ch.topRight.x, ch.bottomLeft.y)));
            }
            return points.Count > 0;
        }

        var rect = rt.rect;
        if (g is SlantedPlate plate)
        {
            foreach (var corner in plate.Outline())
                points.Add(rt.TransformPoint(new Vector3(corner.x, corner.y)));
            return points.Count > 0;
        }

        if (g is Image image && image.sprite != null && image.preserveAspect
            && rect.width > 0f && rect.height > 0f)
        {
            // Worked example: a 200x100 sprite (aspect 2) in a 100x100 rect draws as 100x50,
            // centred in the rect; the empty margins are not measured.
            float aspect = image.sprite.rect.width / image.sprite.rect.height;
            var size = rect.width / rect.height > aspect
                ? new Vector2(rect.height * aspect, rect.height)
                : new Vector2(rect.width, rect.width / aspect);
            // The fitted rect keeps the rect's centre, matching how a preserve-aspect Image
            // letterboxes.
            rect = new Rect(rect.center - size * 0.5f, size);
        }
        points.Add(rt.TransformPoint(new Vector3(rect.xMin, rect.yMin)));
        points.Add(rt.TransformPoint(new Vector3(rect.xMin, rect.yMax)));
        points.Add(rt.TransformPoint(new Vector3(rect.xMax, rect.yMax)));
        points.Add(rt.TransformPoint(new Vector3(rect.xMax, rect.yMin)));
        return true;
    }

    /// <summary>Cuts the points back to every mask between the graphic and
    /// the plate's owner; false when a mask hides the graphic entirely, or
    /// when the mask is a plate of its own.</summary>
    static bool ClipToMasks(Transform from, Transform owner, List<Vector3> points)
    {
        // Walks only from the graphic's parent up to the owner, so a mask on the graphic itself or
        // above the plate's owner never trims the points.
        for (var t = from.parent; t != null && t != owner; t = t.parent)
        {
            if (t.GetComponent<RectMask2D>() == null && t.GetComponent<Mask>() == null) continue;
            // A Mask that is also a plate is measured as a plate in its own right, so what sits
            // under it is left to that plate's own pass and not counted twice.
            if (t.GetComponent<Mask>() != null && t.GetComponent<SlantedPlate>() != null) return false;

            var rt = (RectTransform)t;
            var rect = rt.rect;
            bool inside = false;
            // Every point is clamped into the mask rect, so a graphic partly cut by a RectMask2D
            // is measured only by the part that can show; `inside` records whether any point was
            // in the rect before clamping.
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 local = rt.InverseTransformPoint(points[i]);
                if (rect.Contains(local)) inside = true;
                local = new Vector2(Mathf.Clamp(local.x, rect.xMin, rect.xMax),
                                    Mathf.Clamp(local.y, rect.yMin, rect.yMax));
                points[i] = rt.TransformPoint(local);
            }
            // No point was inside this mask: the graphic is clipped away entirely and is not
            // measured.
            if (!inside) return false;
        }
        return true;
    }

    /// <summary>Screen pixels per unit of the plate's own height.</summary>
    static float PixelsPerUnit(SlantedPlate plate)
    {
        // A screen-space overlay canvas maps with a null camera; every other render mode goes
        // through its world camera.
        var canvas = plate.canvas != null ? plate.canvas.rootCanvas : null;
        var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera : null;
        plate.rectTransform.GetWorldCorners(Corners);
        // Corners 0 and 1 are the bottom-left and top-left corners, so their screen distance is
        // the plate's height on screen.
        Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
        Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, Corners[1]);
        float unitsTall = plate.rectTransform.rect.height;
        // A zero-height plate falls back to 1 px per unit, which avoids dividing by zero.
        return unitsTall > 0f ? Vector2.Distance(a, b) / unitsTall : 1f;
    }

    static string PathUnder(Transform t, Transform root)
    {
        string path = t.name;
        for (var p = t.parent; p != null && p != root; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    static void LogGraphics(HarnessContext ctx, Transform root)
    {
        if (root == null) return;
        foreach (var g in root.GetComponentsInChildren<Graphic>(false))
        {
            if (!g.enabled) continue;
            string path = g.transform.name;
            for (var p = g.transform.parent; p != null && p != root.parent; p = p.parent) path = p.name + "/" + path;
            var rt = g.rectTransform;
            ctx.Log($"gfx {path} [{g.GetType().Name}] color={(Color32)g.color} cr={g.canvasRenderer.GetColor()} "
                + $"a={g.canvasRenderer.GetAlpha():0.##} mat={(g.material != null ? g.material.name : "none")} "
                + $"size={rt.rect.size} scale={rt.lossyScale.x:0.###}");
        }
    }

    /// <summary>Every member's plate keeps its portrait, name, HP/MP/RP
    /// numbers and bars; every foe keeps its name, HP number and charge ring;
    /// every turn-order row and command tile keeps its plate.</summary>
    static void CheckEverythingShows(HarnessContext ctx)
    {
        var view = BattleView.Instance;
        var bc = BattleController.Instance;
        var missing = new List<string>();

        foreach (var unit in bc.playerUnits.Cast<BattleUnit>())
        {
            var lower = view.GetLowerEntry(unit);
            if (lower == null) { missing.Add(unit.UnitName + ": no plate"); continue; }
            var root = lower.transform;
            if (root.Find("Plate") == null) missing.Add(unit.UnitName + ": no Plate");
            var portrait = root.Find("Portrait")?.GetComponent<Image>();
            if (portrait == null || !portrait.enabled || portrait.sprite == null)
                missing.Add(unit.UnitName + ": no portrait");
            foreach (var path in new[] { "Name", "HP/Value", "MP/Value" })
            {
                var t = root.Find(path)?.GetComponent<TMP_Text>();
                if (t == null || !t.isActiveAndEnabled || string.IsNullOrEmpty(t.text))
                    missing.Add(unit.UnitName + ": " + path + " blank");
            }
            foreach (var path in new[] { "RP/Value", "RP/Text" })
            {
                var t = root.Find(path)?.GetComponent<TMP_Text>();
                if (t == null || !t.isActiveAndEnabled)
                    missing.Add(unit.UnitName + ": " + path + " off");
            }
            foreach (var path in new[] { "HP/Fill", "MP/Fill", "RP/Fill",
                                         "HP/Container", "MP/Container", "RP/Container" })
            {
                // Each bar is looked up directly, then under a "Track" node.
                var b = (root.Find(path)
                    ?? root.Find(path.Replace("/", "/Track/"))) as RectTransform;
                // Each bar must be active and at least 20 by 4 units.
                if (b == null || !b.gameObject.activeInHierarchy || b.rect.width < 20f || b.rect.height < 4f)
                    missing.Add(unit.UnitName + ": " + path + " too small or off");
            }
        }

        // Under each enemy's sprite: an HP number carrying the unit's name,
        // and a charge countdown with its ring.
        foreach (var foe in bc.enemyUnits.Where(e => e.IsAlive()))
        {
            var actor = BattleStage.ViewFor(foe) as BattleActor;
            var bars = actor?.WorldBars;
            var chargeBars = actor?.ChargeBars;
            if (bars?.Value == null || chargeBars?.Fill == null || chargeBars.Value == null)
            { missing.Add(foe.UnitName + ": no HP + charge bars under it"); continue; }

            // The name is the HP bar's — the way the party's name is the
            // HP bar's, which is what sits highest in its own column.
            var text = bars.Text;
            if (text == null || !text.gameObject.activeInHierarchy || text.text != foe.UnitName)
                missing.Add(foe.UnitName + ": name not on its HP bar (" + text?.text + ")");
            if (!chargeBars.Value.gameObject.activeInHierarchy)
                missing.Add(foe.UnitName + ": charge countdown off");
            // The ring stands right of the name and below the sprite's
            // middle — or, over the head, above the sprite.
            bool chip = SmashHud.FoeChargeOverHead;
            var box = actor.spriteRenderer.bounds;
            var chargeCenter = chargeBars.Value.transform.position;
            // Under the sprite the ring must start right of the name and sit below the sprite's
            // middle; over the head it must be above the sprite's top.
            if (!chip && (chargeCenter.x <= Glyphs(text).max.x || chargeCenter.y >= box.center.y))
                missing.Add(foe.UnitName + ": charge ring isn't right of its name, under it");
            if (chip && chargeBars.Value.transform.position.y <= actor.spriteRenderer.bounds.max.y)
                missing.Add(foe.UnitName + ": charge chip isn't over its head");
            var weave = actor.transform.Find("UnderAnchor/ChargeBar")
                ?.GetComponent<RingTimer>();
            // A shown fill outside 0..1 counts as missing, the same as no ring.
            if (weave == null || weave.ShownFill < 0f || weave.ShownFill > 1f)
                missing.Add(foe.UnitName + ": no " + (chip ? "chip" : "ring") + " drawing its charge");
            // And the HP is numbers, not a bar.
            if (bars.Fill != null && bars.Fill.gameObject.activeInHierarchy)
                missing.Add(foe.UnitName + ": HP still drawn as a bar");
        }

        var rows = BattleView.Instance.GetComponentsInChildren<TurnEntry>(true)
            .Concat(UnityEngine.Object.FindObjectsByType<TurnEntry>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            .Where(t => t.Forecast != null).Distinct().ToList();
        if (rows.Count == 0) missing.Add("no TURNS rows");
        foreach (var row in rows)
            if (row.transform.Find("ContentWrapper/Plate") == null)
                missing.Add("TURNS row " + row.NameText?.text + ": no plate");

        // Every command button still has its tile.
        foreach (var cmd in view.CommandMenuRoot.GetComponentsInChildren<CommandButton>(true))
            if (cmd.transform.Find("Tile") == null) missing.Add(cmd.name + ": no tile");

        ctx.Check(missing.Count == 0,
            "everything the HUD showed is still there, on its plate", string.Join("; ", missing));
    }
}
