using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Map;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Party portraits: that every body the game draws has its portrait, and that a
/// portrait is the same bitmap everywhere a member is shown: the field menu card,
/// Status, Jobs, the battle's turn list, the fighter plates, and the recruit screen.
/// </summary>
public static class HarnessPartyPortraits
{
    private const string Seed = "harness-seed-1";

    // How wide one of four fighter plates is.
    private const float FourUpWidth = 343.5f;

    // One body per party slot, and the jobs of the recruits that join the leader.
    private static readonly string[] PartyBodies = { "golden_lion", "hawk", "blue_frog", "silverback_gorilla" };
    private static readonly string[] RecruitJobs = { "wizard", "thief", "monk" };

    // The colours of the portrait backdrop.
    private static readonly Color32[] Bands =
    {
        new Color32(0x46, 0x4E, 0x7C, 0xFF),
        new Color32(0x3E, 0x46, 0x70, 0xFF),
        new Color32(0x36, 0x3C, 0x64, 0xFF),
        new Color32(0x2E, 0x34, 0x58, 0xFF),
        new Color32(0x28, 0x2D, 0x4C, 0xFF),
    };

    /// <summary>
    /// A party of four, and every one of them with his portrait: the menu
    /// card, Status, Jobs, and the battle's turn list.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // These two run before any run or scene exists, because they read only body ids and
        // portrait textures.
        CheckEveryBody(ctx);
        // Its size math assumes every portrait is 72x72, the same thing CheckEveryBody reports on,
        // but a failure there does not stop this from running.
        WriteGrid(ctx);

        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // A failed step leaves the game in a state the later steps cannot build on, so the
        // scenario stops at the first failure.
        if (!ctx.Passed)
            yield break;

        ExpeditionState st = ExpeditionState.Instance;
        for (int i = 0; i < RecruitJobs.Length; i++)
        {
            // Each recruit joins behind the leader, so recruit i takes body i + 1. PartyBodies
            // must hold one more entry than RecruitJobs.
            PartyMember member = PartyMemberGenerator.CreateRecruitAtCurrentProgress(RecruitJobs[i]);
            if (!ctx.Check(member != null, "a " + RecruitJobs[i] + " recruit is made"))
                yield break;
            member.Appearance = PartyBodies[i + 1];
            st.AddPartyMember(member);
        }

        // Slot 0 is taken to be the leader that StartNewRun made. He gets his body only after the
        // recruits have joined.
        PartyMember leader = st.party.PartyMembers[0];
        leader.Appearance = PartyBodies[0];

        // --- field menu: four cards, four portraits ------------------------------
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the field menu");
        if (!ctx.Passed)
            yield break;
        yield return ctx.Wait(0.8f);

        FieldMenu menu = FieldMenu.Instance;
        List<FieldMenuPartyEntry> cards = menu.partyList.GetEntries()
            .Where(e => e != null && e.partyMember != null).ToList();
        // One leader plus three recruits gives four cards. Nulls are dropped first so that an
        // empty card slot shows up as a short count.
        ctx.Check(cards.Count == 4, "four cards", cards.Count.ToString());
        foreach (FieldMenuPartyEntry card in cards)
            CheckPortrait(ctx, card, card.partyMember, card.partyMember.Appearance + "'s field menu card");

        yield return ctx.Screenshot("field_menu");

        // --- Status ---------------------------------------------------------------
        yield return HarnessFlows.OpenMemberPage(ctx, menu, leader, "Status", FieldMenu.FieldMenuState.Status);
        if (!ctx.Passed)
            yield break;
        yield return ctx.Wait(0.6f);

        // The card is taken once here and reused for Jobs and the main screen, so those checks
        // look at the same object on every page.
        FieldMenuPartyEntry leaderCard = menu.selectedEntry;
        CheckPortrait(ctx, leaderCard, leader, "the Status page's card");

        yield return ctx.Screenshot("status_page");

        // --- Jobs -----------------------------------------------------------------
        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Jobs"));
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Jobs, 3f, "Jobs opens");
        if (!ctx.Passed)
            yield break;
        yield return ctx.Wait(0.6f);

        CheckPortrait(ctx, leaderCard, leader, "the Jobs page's card");

        // Hover a job: the preview moves, the portrait stays.
        JobsPanel jobs = menu.GetComponentInChildren<JobsPanel>(true);
        JobEntry jobRow = jobs != null
            ? jobs.GetComponentsInChildren<JobEntry>(true).FirstOrDefault(j => j.Job != null)
            : null;
        if (ctx.Check(jobRow != null, "the Jobs page lists a job"))
        {
            // This calls the hover handler directly rather than moving a pointer, so the check
            // does not depend on cursor position.
            jobs.HandleEntryHovered(jobRow, leader);
            yield return ctx.Wait(0.3f);
            CheckPortrait(ctx, leaderCard, leader, "hovering " + jobRow.Job.jobId + ", the card");
        }

        yield return ctx.Screenshot("jobs_page");

        // --- back out to the main screen ----------------------------------------------
        for (int i = 0; i < 4 && menu.currentState != FieldMenu.FieldMenuState.Main; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.6f);
        }
        ctx.Check(menu.currentState == FieldMenu.FieldMenuState.Main, "back to the main screen", menu.currentState.ToString());
        yield return ctx.Wait(0.3f);
        CheckPortrait(ctx, leaderCard, leader, "back on the main screen, the card");

        yield return ctx.Screenshot("field_menu_after_jobs");

        // --- battle: the turn list ---------------------------------------------------
        // Close the menu, then fight.
        for (int i = 0; i < 4 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.5f);
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed)
            yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed)
            yield break;
        yield return ctx.Wait(0.5f);

        // The TURNS list: one row per forecast, the party's rows wearing the
        // picture of their own man.
        List<TurnEntry> parties = UnityEngine.Object.FindObjectsByType<TurnEntry>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Where(t => t.Forecast?.Unit is BattlePlayer).ToList();
        ctx.Check(parties.Count > 0, "the TURNS list has party rows", parties.Count.ToString());
        foreach (TurnEntry row in parties)
        {
            BattlePlayer bp = (BattlePlayer)row.Forecast.Unit;
            Sprite portrait = PartyPortraits.For(bp.partyMember);
            // The portrait != null guard stops a missing portrait from passing as null == null.
            ctx.Check(portrait != null && row.SpriteImage != null && row.SpriteImage.sprite == portrait,
                bp.UnitName + "'s TURNS row shows their portrait",
                row.SpriteImage?.sprite?.name ?? "none");
        }

        // And the stage carries their bodies.
        BattlePlayerActor[] actors = UnityEngine.Object.FindObjectsByType<BattlePlayerActor>(FindObjectsSortMode.None);
        // A body is known by its sprite name starting with "party_". Four actors are expected, one
        // for each member added above.
        ctx.Check(actors.Length == 4 && actors.All(a => a.SpriteTransform?.GetComponent<SpriteRenderer>()?.sprite?.name?.StartsWith("party_") == true),
            "the stage draws the party's bodies");

        yield return ctx.Screenshot("battle_turns");
    }

    /// <summary>Four fighters the whole fight, with the SMASH HUD on.</summary>
    public static IEnumerator Smash(HarnessContext ctx)
    {
        return Smash(ctx, 4);
    }

    /// <summary>Three fighters the whole fight, with the SMASH HUD on.</summary>
    public static IEnumerator SmashThree(HarnessContext ctx)
    {
        return Smash(ctx, 3);
    }

    private static IEnumerator Smash(HarnessContext ctx, int fighters)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed)
            yield break;

        ExpeditionState st = ExpeditionState.Instance;
        // A party of N fighters is the leader plus N - 1 recruits. N may be at most
        // RecruitJobs.Length + 1, which is 4.
        for (int i = 0; i < fighters - 1; i++)
        {
            PartyMember member = PartyMemberGenerator.CreateRecruitAtCurrentProgress(RecruitJobs[i]);
            if (!ctx.Check(member != null, "a " + RecruitJobs[i] + " recruit is made"))
                yield break;
            member.Appearance = PartyBodies[i + 1];
            st.AddPartyMember(member);
        }
        st.party.PartyMembers[0].Appearance = PartyBodies[0];
        SmashHud.SetEnabled(true);
        // The finally block also runs on every yield break inside the try. That turns the SMASH
        // HUD back off, so later scenarios do not start with it on.
        try
        {
            yield return HarnessFlows.EnterFirstBattle(ctx);
            if (!ctx.Passed)
                yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed)
                yield break;
            yield return ctx.Wait(0.8f);

            ctx.Check(SmashHud.On, "the fight wears the SMASH HUD");
            List<LowerEntryUI> plates = UnityEngine.Object.FindObjectsByType<LowerEntryUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(e => e.LinkedUnit is BattlePlayer).ToList();
            // Only plates linked to a BattlePlayer count, so enemy plates are left out of the
            // total.
            ctx.Check(plates.Count == fighters, string.Format("{0} fighter plates", fighters), plates.Count.ToString());

            // Every plate is as wide as one of four, whatever the party size,
            // and the plates end at the strip's right edge.
            CheckPlateWidths(ctx, plates);

            // Each fighter plate: his bust, and his HP, MP and readiness bars.
            foreach (LowerEntryUI plate in plates)
            {
                BattlePlayer bp = (BattlePlayer)plate.LinkedUnit;
                Image bust = plate.transform.Find("Portrait")?.GetComponent<Image>();
                Sprite faceCard = PartyPortraits.BustFor(bp.partyMember);
                ctx.Check(faceCard != null && bust != null && bust.isActiveAndEnabled && bust.sprite == faceCard,
                    bp.partyMember.Appearance + "'s fighter plate stands their bust",
                    bust?.sprite?.name ?? "no image");

                // The bust rests on the plate's bottom edge, head over the
                // plate's top edge.
                if (bust != null)
                {
                    Vector3[] plateCorners = new Vector3[4];
                    Vector3[] bustCorners = new Vector3[4];
                    ((RectTransform)plate.transform).GetWorldCorners(plateCorners);
                    bust.rectTransform.GetWorldCorners(bustCorners);
                    // GetWorldCorners() runs bottom left, top left, top right,
                    // bottom right. The bust is to rest on the bottom edge,
                    // not sink into it.
                    float height = plateCorners[1].y - plateCorners[0].y;
                    // The bust's bottom must sit above the plate's bottom, but by less than 5% of
                    // the plate's height. On a 100-unit plate, a gap of 0 to 5 passes. Its top
                    // must also rise past the plate's top.
                    ctx.Check(bustCorners[0].y > plateCorners[0].y
                                && bustCorners[0].y - plateCorners[0].y < height * 0.05f
                                && bustCorners[1].y > plateCorners[1].y,
                        bp.partyMember.Appearance + "'s bust stands on the plate's bottom edge, head over the top",
                        string.Format("bust {0:0}..{1:0}, plate {2:0}..{3:0}",
                            bustCorners[0].y, bustCorners[1].y, plateCorners[0].y, plateCorners[1].y));
                    CheckBarsLineUp(ctx, plate, bp.partyMember.Appearance);
                }
            }
            CheckInfoBoxUnderNext(ctx);

            // And the turn list: one chip per fighter, each with his portrait.
            List<TurnEntry> chips = UnityEngine.Object.FindObjectsByType<TurnEntry>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(t => t.Forecast?.Unit is BattlePlayer).ToList();
            ctx.Check(chips.Count > 0, "the NEXT bar has party chips", chips.Count.ToString());
            foreach (TurnEntry chip in chips)
            {
                BattlePlayer bp = (BattlePlayer)chip.Forecast.Unit;
                ctx.Check(chip.SpriteImage != null && chip.SpriteImage.sprite == PartyPortraits.For(bp.partyMember),
                    bp.UnitName + "'s NEXT chip shows their portrait",
                    chip.SpriteImage?.sprite?.name ?? "none");
            }

            yield return ctx.Screenshot(fighters == 4 ? "smash_fighters" : "smash_fighters_" + fighters);
        }
        finally
        {
            SmashHud.SetEnabled(false);
        }
    }

    /// <summary>
    /// A fighter plate is as wide as one of four, and the plates meet the right
    /// edge of the strip they share.
    /// </summary>
    private static void CheckPlateWidths(HarnessContext ctx, List<LowerEntryUI> plates)
    {
        foreach (LowerEntryUI plate in plates)
        {
            float width = ((RectTransform)plate.transform).rect.width;
            // A tolerance of one unit allows for float rounding in layout. The width is the same
            // whether there are three fighters or four.
            ctx.Check(Mathf.Abs(width - FourUpWidth) < 1f, "a fighter plate is as wide as one of four",
                string.Format("{0:0.0} (four across: {1:0.0})", width, FourUpWidth));
        }
        // With no plates there is no strip to measure. The count check above has already reported
        // it.
        if (plates.Count == 0)
            return;
        RectTransform strip = (RectTransform)plates[0].transform.parent;
        Vector3[] corners = new Vector3[4];
        // The scan starts at MinValue so the first plate always sets the edge.
        float right = float.MinValue;
        foreach (LowerEntryUI plate in plates)
        {
            ((RectTransform)plate.transform).GetWorldCorners(corners);
            // The corner is moved into the strip's local space so it can be compared with
            // strip.rect.xMax. Corner 2 is the top right.
            right = Mathf.Max(right, strip.InverseTransformPoint(corners[2]).x);
        }
        ctx.Check(Mathf.Abs(right - strip.rect.xMax) < 2f, "the plates sit at the strip's right end",
            string.Format("last plate ends {0:0}, strip {1:0}", right, strip.rect.xMax));
    }

    /// <summary>
    /// The three bars on a plate: their left ends lie on one leaning line, the
    /// HP and readiness bars' right ends on another, and they're all one size.
    /// </summary>
    private static void CheckBarsLineUp(HarnessContext ctx, LowerEntryUI plate, string who)
    {
        float Slope(Vector3 a, Vector3 o)
        {
            // This is horizontal run over vertical rise. For HP at (10, 20) and MP at (5, 10), the
            // result is 5 / 10 = 0.5. Bars at the same height divide by zero, which gives Infinity
            // or NaN, and the check fails.
            return (a.x - o.x) / (a.y - o.y);
        }

        Vector2 Size(Vector3[] c)
        {
            // Width and height are read from the corners. This holds only for a track that is not
            // rotated within the plate.
            return new Vector2(c[3].x - c[0].x, c[1].y - c[0].y);
        }

        RectTransform root = (RectTransform)plate.transform;

        // The corners of a bar's track, in the plate's own space, in the order
        // GetWorldCorners() gives them (bottom left, top left, top right, bottom right).
        Vector3[] Corners(string group)
        {
            RectTransform track = root.Find(group + "/Track") as RectTransform;
            if (track == null)
                return null;
            Vector3[] c = new Vector3[4];
            track.GetWorldCorners(c);
            for (int i = 0; i < 4; i++)
                c[i] = root.InverseTransformPoint(c[i]);
            return c;
        }

        Vector3[] hp = Corners("HP");
        Vector3[] mp = Corners("MP");
        Vector3[] rp = Corners("RP");
        if (!ctx.Check(hp != null && mp != null && rp != null, who + "'s plate has HP, MP and readiness tracks"))
            return;

        // Slopes are taken bar to bar, HP to MP and MP to RP. Each must be 0.5 ± 0.03, so all
        // three left ends fall on one line.
        float hpToMp = Slope(hp[0], mp[0]);
        float mpToRp = Slope(mp[0], rp[0]);
        ctx.Check(Mathf.Abs(hpToMp - 0.5f) < 0.03f && Mathf.Abs(mpToRp - 0.5f) < 0.03f,
            who + "'s bars' left ends lie on one leaning line",
            string.Format("HP-MP {0:0.000}, MP-RP {1:0.000}", hpToMp, mpToRp));

        // Only HP and readiness are compared on the right, because the MP bar's right end is not
        // part of this check.
        float slope = Slope(hp[3], rp[3]);
        ctx.Check(Mathf.Abs(slope - 0.5f) < 0.03f, who + "'s HP and readiness bars' right ends lie on one leaning line",
            string.Format("{0:0.000}", slope));

        Vector2 hpSize = Size(hp);
        Vector2 mpSize = Size(mp);
        Vector2 rpSize = Size(rp);
        // Sizes match when each differs from HP by less than half a unit. Both width and height
        // count toward that difference.
        ctx.Check((hpSize - mpSize).magnitude < 0.5f && (hpSize - rpSize).magnitude < 0.5f,
            who + "'s three bars are one size",
            string.Format("HP {0:0.0}x{1:0.0}, MP {2:0.0}x{3:0.0}, readiness {4:0.0}x{5:0.0}",
                hpSize.x, hpSize.y, mpSize.x, mpSize.y, rpSize.x, rpSize.y));
    }

    /// <summary>
    /// The info box's top edge sits just under the turns list.
    /// </summary>
    private static void CheckInfoBoxUnderNext(HarnessContext ctx)
    {
        RectTransform nextBar = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .FirstOrDefault(r => r.name == "TurnsList" && r.parent != null && r.parent.name == "Left UI");
        // Inactive objects are included here, so an info box that is hidden still counts as found.
        RectTransform info = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .FirstOrDefault(r => r.name == "InfoBox" && r.parent != null && r.parent.name == "Upper UI");
        if (!ctx.Check(nextBar != null && info != null, "found the NEXT bar and the info box"))
            return;

        // Its top edge, from the frame if it has one, else the layout's size.
        RectTransform frame = info.Find("Plate") as RectTransform;
        // The frame's offsetMax.y is added because it can push the visible top edge above the
        // layout rect. Without a frame, the rect's own top is used.
        float topOffset = info.rect.yMax + (frame != null ? frame.offsetMax.y : 0f);
        Vector3 local = info.localPosition + new Vector3(0f, topOffset, 0f);
        Vector3 top = info.parent.TransformPoint(local);
        Vector3[] corners = new Vector3[4];
        nextBar.GetWorldCorners(corners);
        // World distance is divided by the root canvas scale, so the 8 to 20 band is in canvas
        // units at any screen size. For example, scale 0.5 and a world gap of 7 give 14.
        float scale = nextBar.GetComponentInParent<Canvas>().rootCanvas.transform.lossyScale.y;
        float gap = (corners[0].y - top.y) / scale;
        ctx.Check(gap > 8f && gap < 20f, "the info box sits just under the NEXT bar",
            string.Format("{0:0.0} canvas units", gap));
    }

    /// <summary>
    /// The recruit screen: walk into a recruit node and see each recruit card
    /// show its member's portrait.
    /// </summary>
    public static IEnumerator Recruit(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed)
            yield break;

        // Two offers are set before the node is entered, which is why exactly two cards are
        // expected below.
        ExpeditionState.Instance.Meta.recruitOffers = 2;
        MapNode recruitNode = MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == NodeType.Recruit).OrderBy(n => n.Node.point.y).FirstOrDefault();
        if (!ctx.Check(recruitNode != null, "the map has a recruit node"))
            yield break;

        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, 10f, "the map is selectable");
        if (!ctx.Passed)
            yield break;

        CursorModeService.RequestKeyboardMode(true);
        // The node is entered directly through the tracker instead of walking the path to it.
        MapPlayerTracker.Instance.ReenterNode(recruitNode.Node.point);
        yield return HarnessFlows.PassRecruitCamp(ctx);
        yield return ctx.WaitUntil(() =>
        {
            SlayRecruitSceneController scene = Object.FindAnyObjectByType<SlayRecruitSceneController>();
            return scene != null && scene.IsInitialized;
        }, 30f, "the recruit screen opens");
        if (!ctx.Passed)
            yield break;
        yield return ctx.Wait(1f);

        List<RecruitSlayMenu> cards = Object.FindObjectsByType<RecruitSlayMenu>(FindObjectsSortMode.None)
            .Where(c => c.isActiveAndEnabled).ToList();
        // Only active cards count, so pooled or hidden cards are not included.
        ctx.Check(cards.Count == 2, "two recruit cards", cards.Count.ToString());
        foreach (RecruitSlayMenu card in cards)
        {
            FieldMenuPartyEntry entry = card.GetComponentInChildren<FieldMenuPartyEntry>(true);
            if (ctx.Check(entry?.partyMember != null, "a recruit card holds a member"))
                CheckPortrait(ctx, entry, entry.partyMember, "the recruit card for " + entry.partyMember.Appearance);
        }

        yield return ctx.Screenshot("recruit_cards");
    }

    /// <summary>
    /// Every one of the twenty-four bodies has a usable portrait: 72x72, point
    /// filtered, opaque, and mostly bust. No scene needed.
    /// </summary>
    private static void CheckEveryBody(HarnessContext ctx)
    {
        IReadOnlyList<string> bodies = PartyArt.Variants;
        ctx.Check(bodies.Count == 24, "24 bodies", bodies.Count.ToString());
        foreach (string bodyId in bodies)
        {
            Sprite portrait = PartyPortraits.ForBody(bodyId);
            if (ctx.Check(portrait != null, bodyId + " has a portrait", PartyPortraits.PathFor(bodyId)))
            {
                Texture2D t = portrait.texture;
                ctx.Check(t.width == 72 && t.height == 72 && t.filterMode == FilterMode.Point,
                    string.Format("{0}'s portrait is {1}x{2}, point filtered", bodyId, 72, 72),
                    string.Format("{0}x{1} {2}", t.width, t.height, t.filterMode));

                // A card holds the bust on the backdrop: an opaque bitmap that's
                // the bust filling it.
                Color32[] pixels = t.GetPixels32();
                // Any alpha below 255 counts as see-through, so a single translucent texel fails
                // the check.
                int seeThrough = pixels.Count(p => p.a < 255);
                ctx.Check(seeThrough == 0, bodyId + "'s portrait is opaque (bust on its backdrop)", seeThrough + " see-through texels");
                // There are 5184 texels in 72x72, and more than 30% must not be backdrop, so 1556
                // or more figure texels pass.
                float figure = (float)pixels.Count(p => !IsBackdrop(p)) / pixels.Length;
                ctx.Check(figure > 0.30f, bodyId + "'s bust fills the portrait", string.Format("{0:P0} of texels", figure));
            }
        }

        // A member on a body that has left the build is drawn with another body:
        // the portrait is the one of the body he is drawn with.
        PartyMember retired = new PartyMember { Name = "Harness Retired", Appearance = "softshell_turtle" };
        // Both sides are checked for non-null, so two missing portraits cannot pass as equal.
        ctx.Check(PartyPortraits.For(retired) != null && PartyPortraits.For(retired) == PartyPortraits.ForBody(PartyArt.BodyId(retired)),
            "a member on a retired body gets the portrait of the body they're drawn with", PartyArt.BodyId(retired));
        ctx.Check(PartyPortraits.ForBody("harness_no_such_body") == null, "a body with no portrait gets none");
    }

    /// <summary>
    /// Only RGB is compared, exactly. A texel off from a band by one step counts as figure.
    /// </summary>
    private static bool IsBackdrop(Color32 p) => Bands.Any(b => b.r == p.r && b.g == p.g && b.b == p.b);

    /// <summary>
    /// Every body's portrait next to every other, six to a row, saved as
    /// portraits.png in the harness's output folder.
    /// </summary>
    private static void WriteGrid(HarnessContext ctx)
    {
        IReadOnlyList<string> bodies = PartyArt.Variants;
        const int cell = 72;
        const int gutter = 4;
        int columns = 6;
        // This is ceiling division: 24 bodies in rows of 6 gives 4 rows, and 25 would give 5.
        int rows = (bodies.Count + columns - 1) / columns;
        // With 24 bodies the grid is 6 × 76 + 4 = 460 wide and 4 × 76 + 4 = 308 tall. A gutter of
        // 4 surrounds every cell.
        Texture2D grid = new Texture2D(columns * (cell + gutter) + gutter, rows * (cell + gutter) + gutter, TextureFormat.RGBA32, false);
        Color32[] field = Enumerable.Repeat(new Color32(0x16, 0x16, 0x1E, 0xFF), grid.width * grid.height).ToArray();
        grid.SetPixels32(field);
        for (int i = 0; i < bodies.Count; i++)
        {
            Sprite portrait = PartyPortraits.ForBody(bodies[i]);
            if (portrait == null)
                continue;
            int x = gutter + (i % columns) * (cell + gutter);
            // Texture rows count up from the bottom, so row 0 is placed at the top. For i = 0, y =
            // 308 - 80 + 4 = 232, which leaves a 4-pixel gutter above. For i = 18, y = 4.
            int y = grid.height - (gutter + (i / columns + 1) * (cell + gutter)) + gutter;
            // The block write needs exactly cell × cell source pixels, so a portrait of any other
            // size makes this call fail.
            grid.SetPixels32(x, y, cell, cell, portrait.texture.GetPixels32());
        }

        // Apply is needed before EncodeToPNG so the pixel writes take effect.
        grid.Apply();
        File.WriteAllBytes(Path.Combine(ctx.OutDir, "portraits.png"), grid.EncodeToPNG());
        ctx.Log(string.Format("portraits.png: {0} (rows of {1}, top left first)", string.Join(", ", bodies), columns));
    }

    // --- what's on a card ----------------------------------------------------------

    /// <summary>
    /// The picture on a card: its member's portrait if it has one, else the
    /// first party art the card holds.
    /// </summary>
    private static Image PictureOf(FieldMenuBaseMemberEntry card, PartyMember member, out bool isPortrait)
    {
        isPortrait = false;
        if (card == null)
            return null;
        Sprite portrait = PartyPortraits.For(member);
        Image[] images = card.GetComponentsInChildren<Image>(true);
        // The sprite != null test also means that a member with no portrait never matches an empty
        // image.
        Image byPortrait = images.FirstOrDefault(i => i.sprite != null && i.sprite == portrait);
        if (byPortrait != null)
        {
            isPortrait = true;
            return byPortrait;
        }
        // The fallback does not make the check pass, because isPortrait stays false. It only lets
        // the failure message name the art that is shown.
        return images.FirstOrDefault(i => i.sprite != null && i.sprite.name.StartsWith("party_"));
    }

    /// <summary>
    /// The portrait's window line: a child of the picture named PortraitFrame,
    /// present and shown.
    /// </summary>
    private static bool FrameShown(Image image)
    {
        Transform found = image.transform.Find("PortraitFrame");
        // activeInHierarchy is used, so a frame under a hidden parent counts as not shown.
        return found != null && found.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// The card's art is its member's portrait, and wears its window line: the
    /// line shown and lying on the picture's box.
    /// </summary>
    private static void CheckPortrait(HarnessContext ctx, FieldMenuBaseMemberEntry card, PartyMember member, string what)
    {
        Image image = PictureOf(card, member, out bool isPortrait);
        if (!ctx.Check(image != null && isPortrait && image.isActiveAndEnabled, what + " shows the portrait",
                image == null ? "no picture" : string.Format("{0}, active {1}", image.sprite?.name, image.isActiveAndEnabled)))
            return;

        ctx.Check(FrameShown(image), what + " wears the window line");
        // The line is looked up again because FrameShown returns only a bool. If the line is
        // absent, the FrameShown check has already failed.
        RectTransform frame = (RectTransform)image.transform.Find("PortraitFrame");
        if (frame == null)
            return;
        Vector3[] picture = new Vector3[4];
        Vector3[] line = new Vector3[4];
        image.rectTransform.GetWorldCorners(picture);
        frame.GetWorldCorners(line);
        // Matching bottom-left and top-right corners within 0.01 means the line covers exactly the
        // picture's box.
        ctx.Check(Vector3.Distance(picture[0], line[0]) < 0.01f && Vector3.Distance(picture[2], line[2]) < 0.01f,
            what + "'s line lies on the picture's box",
            string.Format("picture {0}..{1}, line {2}..{3}", picture[0], picture[2], line[0], line[2]));
    }
}
