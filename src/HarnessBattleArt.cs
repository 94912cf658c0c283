/*
 * Tests the battle art from inside a running game, in two coroutine scenarios that both start a
 * run with the same seed. Scenario runs three static checks (enemy PNGs, the bones sprite, the
 * styled backgrounds), then enters the first battle and checks that the live enemy renderers and
 * the backdrop match them. Folk turns the experimental art on, measures each Folk redraw that no
 * Revamp file overrides, and then fights a fixed list of formations with screenshots. The static
 * checks share BaseGrid, FolkDensity and the two directory scans, and rely on ArtBounds and
 * NotBlackNearEdge to measure sprite pixels.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Battle art, tested from the game itself: each enemy sprite is drawn on the party's grid with a
/// solid black outline, the bones sprite is restyled the same way, the styled backgrounds load crisp,
/// and each <see cref="FolkEnemyArt"/> redraw is checked against its rip and shown in a fight.
/// </summary>
public static class HarnessBattleArt
{
    /// <summary>
    /// Shared by Scenario and Folk, so both start their run from the same seed.
    /// </summary>
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) { yield break; }

        // Logged as a check rather than an early exit, so the sprite checks below still run and
        // report when the style is off.
        ctx.Check(EnemyArtStyle.Enabled, "enemy sprites are set to load in the party style (sprite_settings.json)");

        // These three checks read sprites straight from the loaders and the StreamingAssets
        // folders, so they need only the run started above, not a battle scene.
        CheckEnemies(ctx);
        CheckBones(ctx);
        CheckBackgrounds(ctx);

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) { yield break; }
        yield return HarnessFlows.WaitForPlayerTurn(ctx);

        // Only the first SpriteRenderer under each actor is tested. A sprite passes if its density
        // is either the base grid or the Folk grid, because which enemies the first battle holds
        // isn't fixed here.
        var actors = Object.FindObjectsByType<BattleEnemyActor>(FindObjectsSortMode.None);
        var off = actors.Select(a => a.GetComponentInChildren<SpriteRenderer>())
            .Where(r => r == null || r.sprite == null
                || (Mathf.Abs(r.sprite.pixelsPerUnit - BaseGrid) > 0.01f
                    && Mathf.Abs(r.sprite.pixelsPerUnit - BaseGrid * FolkDensity) > 0.01f))
            .Select(r => r == null ? "no renderer"
                : r.sprite == null ? r.name : $"{r.sprite.name} {r.sprite.pixelsPerUnit}")
            .ToList();
        // An empty actor list fails too, so a fight with no enemies on screen can't pass
        // vacuously.
        ctx.Check(actors.Length > 0 && off.Count == 0,
            "the fight's enemies are drawn restyled (192 per unit; the Folk redraws finer)",
            off.Count == 0 ? $"{actors.Length} enemies" : string.Join(", ", off));

        // The first match in an unsorted search is taken, so if several styled backdrops are on
        // screen, any one of them may be the one tested.
        SpriteRenderer background = Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None)
            .FirstOrDefault(r => r.sprite != null && BattleBackgroundLibrary.IsStyled(r.sprite.name));
        ctx.Check(background != null && background.sprite.texture.filterMode == FilterMode.Point,
            "the fight's backdrop is a styled background, drawn crisp",
            background == null ? "no styled backdrop on screen" : $"{background.sprite.name} {background.sprite.texture.filterMode}");
        yield return ctx.Screenshot("battle");
    }

    /// <summary>
    /// Ids whose restyled textures CheckEnemies writes to the output folder for viewing; only rips
    /// that aren't Folk or Revamp ones get written.
    /// </summary>
    private static readonly string[] Dumped = { "goblin", "soldier", "bear", "neo_exdeath", "kitty", "wyvern" };

    /// <summary>
    /// Accepted rip widths in source texels. A styled background's texture width divided by its
    /// pixelScale has to land within 0.67 of one of these.
    /// </summary>
    private static readonly int[] RipWidths = { 512, 474 };

    /// <summary>
    /// Fought in this order by Folk; every formation except the last is won so the run can move on
    /// to the next.
    /// </summary>
    private static readonly string[] FolkFormations = { "six_goblins", "soldier_butterfly_bunny", "shaman_bats", "bulldog", "zu" };

    /// <summary>
    /// The party's grid: the sheet's pixelsPerUnit (128 if there's no setting) times 1.5, so the
    /// default is 192 texels per unit.
    /// </summary>
    private static float BaseGrid =>
        (SpriteSettings.GetFullSheetSettings("Battle/Enemies")?.pixelsPerUnit ?? 128f) * 1.5f;

    /// <summary>
    /// Clamped to at least 1, so a Folk redraw is never coarser than the base grid.
    /// </summary>
    private static float FolkDensity =>
        Mathf.Max(1f, SpriteSettings.GetFullSheetSettings("Battle/Enemies")?.folkDensity ?? 1f);

    /// <summary>
    /// Outline thickness scales with density but is never below 2: density 1.5 gives 3 texels,
    /// density 2 gives 4.
    /// </summary>
    private static int FolkOutline => Mathf.Max(2, Mathf.RoundToInt(2f * FolkDensity));
    /// <summary>
    /// Padding on each side of a Folk sprite, using integer division: outline 2 gives 2 - 1 + 1 =
    /// 2, outline 3 gives 3 - 1 + 1 = 3, outline 4 gives 4 - 2 + 1 = 3.
    /// </summary>
    private static int FolkPad => FolkOutline - FolkOutline / 2 + 1;

    private static string FolkDir =>
        Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Enemies", "Folk");

    private static string RevampDir =>
        Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Enemies", "Revamp");

    /// <summary>
    /// Lower-cased file stems of the Revamp PNGs, with an empty set if the folder is missing. Ids
    /// in this set are treated as replacing their Folk counterparts.
    /// </summary>
    private static HashSet<string> RevampIds()
    {
        if (!Directory.Exists(RevampDir)) { return new HashSet<string>(); }
        return new HashSet<string>(Directory.GetFiles(RevampDir, "*.png")
            .Select(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant()));
    }

    /// <summary>
    /// Same scan as RevampIds for the Folk folder. Callers compare ids in lower case against it.
    /// </summary>
    private static HashSet<string> FolkIds()
    {
        if (!Directory.Exists(FolkDir)) { return new HashSet<string>(); }
        return new HashSet<string>(Directory.GetFiles(FolkDir, "*.png")
            .Select(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant()));
    }

    /// <summary>
    /// Each enemy PNG is the rip scaled 1.5x on the party's grid, wrapped in a solid black
    /// outline two texels thick (a Folk redraw's thicker as its grid is finer).
    /// </summary>
    private static void CheckEnemies(HarnessContext ctx)
    {
        const int thickness = 2;
        string dir = Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Enemies");
        // The unscaled rip density. It's used both for the expected grid and as the rip's own
        // scale when its bounds are measured below.
        float ppu = SpriteSettings.GetFullSheetSettings("Battle/Enemies")?.pixelsPerUnit ?? 128f;
        // Folk ids count only while the experimental art is on. Revamp ids are merged in
        // regardless, so folk means "not a plain restyled rip".
        HashSet<string> folk = ExperimentalArt.Enabled ? FolkIds() : new HashSet<string>();
        HashSet<string> revamp = RevampIds();
        folk.UnionWith(revamp);

        var missing = new List<string>();
        var wrongScale = new List<string>();
        var noOutline = new List<string>();
        var offBounds = new List<string>();
        int checkedCount = 0;
        float worstOff = 0f;
        // Only PNGs directly in Enemies are listed; GetFiles with a pattern doesn't recurse, so
        // the Folk and Revamp subfolders aren't walked here.
        foreach (string file in Directory.GetFiles(dir, "*.png"))
        {
            string id = Path.GetFileNameWithoutExtension(file);
            Sprite[] sprites = SpriteSheetLibrary.GetBattleSpritesForEnemy(id);
            // An id with no sprite is recorded and skipped, so it adds nothing to checkedCount or
            // to the other lists.
            if (sprites == null || sprites.Length == 0)
            {
                missing.Add(id);
                continue;
            }
            checkedCount++;
            Sprite sprite = sprites[0];
            bool folkStyle = folk.Contains(id.ToLowerInvariant());
            bool revampStyle = revamp.Contains(id.ToLowerInvariant());
            // A Revamp file stays on the base grid even though it's in folk. Only a Folk redraw
            // that isn't overridden gets the finer density.
            float expectedPpu = ppu * 1.5f * (folkStyle && !revampStyle ? FolkDensity : 1f);
            if (Mathf.Abs(sprite.pixelsPerUnit - expectedPpu) > 0.01f)
            {
                wrongScale.Add($"{id} {sprite.pixelsPerUnit}");
            }
            // The outline depth follows the same split: a Folk redraw is checked to FolkOutline
            // texels, and every other sprite to 2.
            int edgeNot = NotBlackNearEdge(sprite, folkStyle && !revampStyle ? FolkOutline : thickness);
            if (edgeNot > 0)
            {
                noOutline.Add($"{id} {edgeNot}");
            }
            // Bounds are compared only for plain restyled rips, because a redraw's footprint has
            // no reason to match the rip's.
            if (!folkStyle)
            {
                // Everything the rip draws is inside her scaled footprint, plus a texel of outline.
                Texture2D png = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(png, File.ReadAllBytes(file));
                // The rip's art, pivoted on the PNG's centre and measured at the unscaled ppu.
                // Since world units are kept, the 1.5x scaling cancels out: a 100-texel-wide rip
                // spans 100/128 units, which the sprite covers with 150 texels at 192.
                Rect expect = ArtBounds(png.GetPixels32(), png.width, new RectInt(0, 0, png.width, png.height),
                    new Vector2(png.width * 0.5f, png.height * 0.5f), ppu);
                Object.Destroy(png);
                Rect got = sprite.textureRect;
                Rect box = ArtBounds(sprite.texture.GetPixels32(), sprite.texture.width,
                    new RectInt((int)got.x, (int)got.y, (int)got.width, (int)got.height),
                    sprite.pivot, sprite.pixelsPerUnit);
                float texel = 1f / sprite.pixelsPerUnit;
                // Largest gap, counted in sprite texels, between any edge of the sprite's art and
                // the rip's edge pushed one texel outward for the outline.
                float err = Mathf.Max(
                    Mathf.Max(Mathf.Abs(box.xMin - (expect.xMin - texel)), Mathf.Abs(box.xMax - (expect.xMax + texel))),
                    Mathf.Max(Mathf.Abs(box.yMin - (expect.yMin - texel)), Mathf.Abs(box.yMax - (expect.yMax + texel)))) / texel;
                worstOff = Mathf.Max(worstOff, err);
                if (err > 1.01f)    // half a texel each way is nearest-neighbour rounding
                {
                    offBounds.Add($"{id} {err:0.00} texels");
                }
                if (Dumped.Contains(id))
                {
                    File.WriteAllBytes(Path.Combine(ctx.OutDir, "enemy_" + id + ".png"),
                        ImageConversion.EncodeToPNG(sprite.texture));
                }
            }
        }
        // checkedCount > 0 also makes the check fail when the folder holds no PNGs at all.
        ctx.Check(missing.Count == 0 && checkedCount > 0, "every enemy PNG loads a battle sprite",
            missing.Count == 0 ? $"{checkedCount} enemies" : $"missing: {string.Join(", ", missing)}");
        ctx.Check(wrongScale.Count == 0,
            "every enemy sprite is on the party's grid (192 texels per unit; the Folk redraws finer)",
            wrongScale.Count == 0 ? $"{checkedCount} enemies" : string.Join(", ", wrongScale));
        ctx.Check(noOutline.Count == 0, $"every enemy has a solid black outline {thickness} texels thick (a Folk redraw's as much thicker as it's finer)",
            noOutline.Count == 0 ? $"{checkedCount} enemies" : string.Join(", ", noOutline));
        ctx.Check(offBounds.Count == 0, "every enemy's art covers the rip's place, plus its outline",
            offBounds.Count == 0 ? $"worst edge {worstOff:0.00} texels off" : string.Join(", ", offBounds));
    }

    /// <summary>
    /// The bones sprite has the party's grid and outline, and still stands centred on its pivot.
    /// </summary>
    private static void CheckBones(HarnessContext ctx)
    {
        Sprite sprite = BattleRemainsView.BonesSprite;
        // Check returns whether it passed, so a missing sprite ends this check before its texture
        // is read.
        if (!ctx.Check(sprite != null, "the bones sprite loads")) { return; }
        float ppu = sprite.pixelsPerUnit;
        Rect got = sprite.textureRect;
        Rect box = ArtBounds(sprite.texture.GetPixels32(), sprite.texture.width,
            new RectInt((int)got.x, (int)got.y, (int)got.width, (int)got.height), sprite.pivot, ppu);
        // The bones are held to the base 192 grid as a literal number rather than BaseGrid, and to
        // a 2-texel outline.
        ctx.Check(Mathf.Abs(ppu - 192f) < 0.01f && NotBlackNearEdge(sprite, 2) == 0,
            "the bones are restyled too: the party's grid and outline",
            $"{ppu} per unit, {NotBlackNearEdge(sprite, 2)} edge texels not black");
        float texel = 1f / ppu;
        // The outline adds a texel below the feet, so the art's bottom should sit one texel under
        // the pivot and its centre on the pivot. Each is allowed 0.75 texel of slack.
        ctx.Check(Mathf.Abs(box.yMin + texel) <= 0.75f * texel && Mathf.Abs(box.center.x) <= 0.75f * texel,
            "the restyled bones still stand centred on their pivot",
            $"bottom {box.yMin / texel:0.00} texels, centre {box.center.x / texel:0.00} texels");
    }

    /// <summary>
    /// Every background in styled.json loads as the whole rip, crisp on the party's grid,
    /// with a smooth copy for the title at the same size.
    /// </summary>
    private static void CheckBackgrounds(HarnessContext ctx)
    {
        string dir = Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Backgrounds");
        string json = Path.Combine(dir, "styled.json");
        // Without the list nothing can be checked, so the method returns after logging the
        // failure.
        if (!ctx.Check(File.Exists(json), "Backgrounds/styled.json is there")) { return; }
        StyledList list = JsonUtility.FromJson<StyledList>(File.ReadAllText(json));
        var bad = new List<string>();
        foreach (string stem in list.styled)
        {
            // The second argument picks the smooth copy; each stem needs both the crisp copy and
            // the smooth one to pass.
            Sprite sprite = BattleBackgroundLibrary.GetBackground(stem, false);
            Sprite smooth = BattleBackgroundLibrary.GetBackground(stem, true);
            // The loaded sprite must carry the stem's lower-cased name, which catches a fallback
            // or a different background being returned.
            if (sprite == null || sprite.name != stem.ToLowerInvariant())
            {
                bad.Add($"{stem}: didn't load");
                continue;
            }
            Texture2D tex = sprite.texture;
            // The expected grid is 1024 rip texels per unit, scaled by pixelScale. With pixelScale
            // 3, that's 3072 per unit, and a 1536-wide texture maps back to a 512-wide rip.
            float expectedPpu = 1024f * list.pixelScale;
            float ripWidth = tex.width / list.pixelScale;
            if (tex.filterMode != FilterMode.Point)
            {
                bad.Add($"{stem}: {tex.filterMode}");
            }
            if (Mathf.Abs(sprite.pixelsPerUnit - expectedPpu) > 0.01f)
            {
                bad.Add($"{stem}: {sprite.pixelsPerUnit} per unit");
            }
            if (!RipWidths.Any(w => Mathf.Abs(ripWidth - w) <= 0.67f))
            {
                bad.Add($"{stem}: {tex.width} wide is no rip x {list.pixelScale}");
            }
            if (smooth == null || smooth.texture.filterMode != FilterMode.Bilinear
                || Mathf.Abs(smooth.pixelsPerUnit - expectedPpu) > 0.01f)
            {
                bad.Add($"{stem}: the smooth copy is {smooth?.texture.filterMode} at {smooth?.pixelsPerUnit}");
            }
        }
        // Only the first twelve problems are shown, and an empty styled list fails the check.
        ctx.Check(list.styled.Count > 0 && bad.Count == 0, "every styled background loads crisp on the party's grid, the size of its rip, with a smooth copy for the title",
            bad.Count == 0 ? $"{list.styled.Count} backgrounds" : string.Join("; ", bad.Take(12)));
    }

    /// <summary>
    /// The gallery: every redraw in <c>Battle/Enemies/Folk/</c> measured against its rip, then each
    /// Folk formation fought with the redrawn enemies on screen.
    /// </summary>
    public static IEnumerator Folk(HarnessContext ctx)
    {
        // Both switches are restored in the finally block, which also runs when the coroutine
        // stops early at a yield break.
        Hd2dBattleLook.DriftEnabled = false;
        ExperimentalArt.SetEnabled(true);
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed);
            if (!ctx.Passed) { yield break; }
            // Enemy turns are made instant so the fights won below move quickly. This option isn't
            // put back in the finally block.
            MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
            // A party built up through floor 4, with every other member (indices 0, 2, …) given
            // the tree_frog appearance.
            ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
            List<PartyMember> party = ExpeditionState.Instance.party.PartyMembers;
            for (int i = 0; i < party.Count; i += 2) { party[i].Appearance = "tree_frog"; }

            // Everything measurable runs before any fight: the scale, the silhouette,
            // the file set, none of them need a scene.
            HashSet<string> folk = FolkIds();
            if (!ctx.Check(folk.Count > 0, "Battle/Enemies/Folk has redraws")) { yield break; }
            // Redraws that Revamp overrides are left to another scenario. If every redraw is
            // overridden, the gallery logs a pass and stops.
            folk.ExceptWith(RevampIds());
            if (folk.Count == 0) { ctx.Check(true, "every Folk redraw is replaced by an Animal Fantasy one (see revamp_fights)"); yield break; }
            CheckFolkSprites(ctx, folk);

            for (int i = 0; i < FolkFormations.Length; i++)
            {
                string formation = FolkFormations[i];
                yield return HarnessFlows.EnterFormation(ctx, formation);
                if (!ctx.Passed) { yield break; }
                yield return HarnessFlows.WaitForPlayerTurn(ctx);
                if (!ctx.Passed) { yield break; }
                var actors = Object.FindObjectsByType<BattleEnemyActor>(FindObjectsSortMode.None);
                // Enemies are matched to redraws in lower case, but the sprite name below is
                // compared against the id exactly as stored.
                List<BattleEnemyActor> redrawn = actors
                    .Where(a => a.unit is BattleEnemy e && folk.Contains(e.enemyMember.EnemyID.ToLowerInvariant()))
                    .ToList();
                BattleEnemyActor[] mismatched = redrawn
                    .Where(a => a.spriteRenderer == null || a.spriteRenderer.sprite == null
                        || a.spriteRenderer.sprite.name != EnemyId(a))
                    .ToArray();
                // A formation fails if none of its enemies has a Folk redraw, so every entry in
                // FolkFormations has to bring in at least one.
                ctx.Check(redrawn.Count > 0 && mismatched.Length == 0, formation + ": every redrawn enemy is drawn with its redraw",
                    mismatched.Length == 0
                        ? string.Join(", ", redrawn.Select(EnemyId))
                        : string.Join("; ", mismatched.Select(a => $"{EnemyId(a)} shows " + (a.spriteRenderer != null && a.spriteRenderer.sprite != null ? a.spriteRenderer.sprite.name : "nothing"))));
                // A short pause before each screenshot gives the scene time to settle after the
                // player's turn begins.
                yield return ctx.Wait(0.3f);
                yield return ctx.Screenshot("fight_" + formation);
                // The last formation is only screenshotted; it isn't won.
                if (i == FolkFormations.Length - 1) { break; }
                yield return HarnessAscension.WinFight(ctx);
                if (!ctx.Passed) { yield break; }
                yield return HarnessAscension.FinishVictory(ctx);
                if (!ctx.Passed) { yield break; }
            }
        }
        finally
        {
            Hd2dBattleLook.DriftEnabled = true;
            ExperimentalArt.SetEnabled(false);
        }
    }

    /// <summary>
    /// Casts without checking the type, so callers must pass actors whose unit is a BattleEnemy, as
    /// the filter in Folk ensures.
    /// </summary>
    internal static string EnemyId(BattleEnemyActor a) => ((BattleEnemy)a.unit).enemyMember.EnemyID;

    /// <summary>
    /// A Folk PNG replaces a rip of the same id, on the finer grid, padded by its outline on
    /// every side and centred on the sprite's pivot.
    /// </summary>
    private static void CheckFolkSprites(HarnessContext ctx, HashSet<string> folk)
    {
        float expectedPpu = BaseGrid * FolkDensity;
        string enemies = Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Enemies");
        var why = new List<string>();
        // Scans the whole Folk folder but keeps only ids still in folk, so redraws that Revamp
        // overrides are skipped.
        foreach (string file in Directory.GetFiles(FolkDir, "*.png"))
        {
            string id = Path.GetFileNameWithoutExtension(file);
            if (!folk.Contains(id.ToLowerInvariant())) { continue; }
            // A missing rip is reported but doesn't skip the id, so the sprite itself is still
            // checked.
            if (!File.Exists(Path.Combine(enemies, id + ".png")))
            {
                why.Add($"{id}: no rip of that id to replace");
            }
            Sprite[] sprites = SpriteSheetLibrary.GetBattleSpritesForEnemy(id);
            // A redraw must load exactly one sprite; any other count, or a null result (logged as
            // 0), skips the rest of its checks.
            if (sprites == null || sprites.Length != 1) { why.Add($"{id}: {sprites?.Length ?? 0} sprites"); continue; }
            Sprite sprite = sprites[0];
            // Her PNG's size, for the check that the sprite is the PNG plus its padding.
            Texture2D png = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(png, File.ReadAllBytes(file));
            int pngW = png.width, pngH = png.height;
            Object.Destroy(png);
            if (sprite.name != id) { why.Add($"{id}: shows {sprite.name}"); }
            if (Mathf.Abs(sprite.pixelsPerUnit - expectedPpu) > 0.01f) { why.Add($"{id}: {sprite.pixelsPerUnit} per unit"); }
            // The sprite is the PNG plus FolkPad on every side. With density 2 (pad 3), a 100x80
            // PNG has to become 106x86.
            if ((int)sprite.rect.width != pngW + 2 * FolkPad || (int)sprite.rect.height != pngH + 2 * FolkPad)
            {
                why.Add($"{id}: {sprite.rect.width}x{sprite.rect.height} from a {pngW}x{pngH} PNG");
            }
            if (Mathf.Abs(sprite.pivot.x - sprite.rect.width * 0.5f) > 0.01f || Mathf.Abs(sprite.pivot.y - sprite.rect.height * 0.5f) > 0.01f)
            {
                why.Add($"{id}: pivot {sprite.pivot} in {sprite.rect.width}x{sprite.rect.height}");
            }
            int edgeNot = NotBlackNearEdge(sprite, FolkOutline);
            if (edgeNot > 0) { why.Add($"{id}: {edgeNot} outline texels not black"); }
            // Every checked redraw is written to the output folder, whatever the outcome of its
            // checks.
            File.WriteAllBytes(Path.Combine(ctx.OutDir, "folk_" + id + ".png"),
                ImageConversion.EncodeToPNG(sprite.texture));
        }
        ctx.Check(
            why.Count == 0,
            $"every redraw replaces its rip as drawn: {expectedPpu} per unit, its own size plus a solid {FolkOutline}-texel black outline, centred",
            why.Count == 0 ? $"{folk.Count}: {string.Join(", ", folk.OrderBy(x => x))}" : string.Join("; ", why));
    }

    /// <summary>Union of the drawn opaque pixels of rect, in world units: pivot at
    /// origin, ppu texels per unit.</summary>
    private static Rect ArtBounds(Color32[] px, int texWidth, RectInt rect, Vector2 pivot, float ppu)
    {
        // Indices are inclusive. A max of -1 after the scan means no pixel had any alpha.
        int xMin = int.MaxValue, yMin = int.MaxValue, xMax = -1, yMax = -1;
        for (int y = 0; y < rect.height; y++)
            for (int x = 0; x < rect.width; x++)
                if (px[(rect.y + y) * texWidth + rect.x + x].a > 0)
                {
                    xMin = Mathf.Min(xMin, x); xMax = Mathf.Max(xMax, x);
                    yMin = Mathf.Min(yMin, y); yMax = Mathf.Max(yMax, y);
                }
        // A rect with no drawn pixel gives an empty rect at the origin rather than inverted
        // bounds.
        if (xMax < 0) { return Rect.zero; }
        // Max edges get +1 so the rect covers whole pixels. Art on columns 10 to 19 with pivot x
        // 15 at 192 per unit spans -5/192 to 5/192.
        return Rect.MinMaxRect((xMin - pivot.x) / ppu, (yMin - pivot.y) / ppu,
            (xMax + 1 - pivot.x) / ppu, (yMax + 1 - pivot.y) / ppu);
    }

    /// <summary>
    /// Opaque pixels of the sprite's rect that are not black and lie within <c>thickness</c>
    /// texels (4-connected) of a pixel with a transparent 4-neighbour: zero means the sprite's
    /// drawing is enclosed in solid black, the outline a <c>thickness</c>-texel restyle leaves.
    /// </summary>
    private static int NotBlackNearEdge(Sprite sprite, int thickness)
    {
        Texture2D tex = sprite.texture;
        Rect r = sprite.textureRect;
        int w = (int)r.width, h = (int)r.height;
        Color32[] px = tex.GetPixels32();
        // Maps rect-local coordinates to the full texture array, as ArtBounds does.
        Color32 At(int x, int y) => px[(int)(r.y + y) * tex.width + (int)r.x + x];
        // Anything outside the rect counts as transparent, so art touching the rect's border is
        // treated as an edge too.
        bool Solid(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && At(x, y).a > 0;
        var dist = new int[w, h];
        var queue = new Queue<(int x, int y)>();
        // Multi-source breadth-first search: each solid pixel next to transparency (an inner hole
        // included) starts at distance 1.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (Solid(x, y) && (!Solid(x - 1, y) || !Solid(x + 1, y) || !Solid(x, y - 1) || !Solid(x, y + 1)))
                {
                    dist[x, y] = 1;
                    queue.Enqueue((x, y));
                }
        int notBlack = 0;
        while (queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            Color32 c = At(x, y);
            // Only RGB is tested, so a semi-transparent black texel still counts as black.
            if (c.r != 0 || c.g != 0 || c.b != 0) { notBlack++; }
            // Pixels at the full thickness are counted but not expanded, so with thickness 2
            // exactly the edge ring and the ring inside it are checked.
            if (dist[x, y] >= thickness) { continue; }
            foreach (var (nx, ny) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                if (Solid(nx, ny) && dist[nx, ny] == 0)
                {
                    dist[nx, ny] = dist[x, y] + 1;
                    queue.Enqueue((nx, ny));
                }
        }
        return notBlack;
    }

    /// <summary>
    /// The shape of styled.json as read by JsonUtility: pixelScale is the upscale factor applied to
    /// each rip, and styled lists the background stems.
    /// </summary>
    [System.Serializable]
    private class StyledList
    {
        public float pixelScale = 1f;
        public List<string> styled = new List<string>();
    }
}
