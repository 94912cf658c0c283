/*
 * Renders party battle sheets with and without weapons and checks that a weapon's pixels appear
 * only on the swing frames, then checks that a live fight actually shows those frames. Scenario
 * starts a run and builds a party. It runs two static pixel checks on the first member: one equips
 * every weapon file as the mainhand, and one tries an offhand dagger and a shield. It then arms
 * four members, enters a battle with padded enemies and hands control to WatchSwings. Each static
 * check changes the probe's gear and restores it when done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// Weapon-in-hand pixels, swung by sprite: every member carrying every combat
/// weapon — mainhand and off — has a sheet that keeps the armed idle but swaps
/// in its own weapon on the two swing frames; the frames have room at every
/// edge; and in a fight a windup and a strike frame are actually drawn.
public static class HarnessPartyWeapons
{
    private const string Seed = "harness-seed-1";

    /// <summary>
    /// Indices into the sheet from PartyArt.BattleSheet. Frame 0 is the idle frame. Windup and
    /// Strike are the mainhand swing frames, OffWindup and OffStrike the offhand ones, and Cast is
    /// a frame a weapon must leave untouched.
    /// </summary>
    private const int Windup = 4, Strike = 5, Cast = 6;
    private const int OffWindup = 12, OffStrike = 13;
    /// <summary>
    /// The static checks build every sheet with this argument, so the bare and armed sheets they
    /// compare pixel by pixel always share it.
    /// </summary>
    private const string Hatless = "__hatless";

    /// <summary>
    /// One weapon per watched member, so the party needs at least this many members. These bare ids
    /// get the "weapon:" prefix from Weapon.
    /// </summary>
    private static readonly string[] FightWeapons =
    {
        "headsmans_axe", "iron_sword", "goblin_bow", "bonebreaker_flail",
    };

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed)
        {
            yield break;
        }

        // Enemy turns are set to instant so they spend little of the 90-second watch in
        // WatchSwings.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState expedition = ExpeditionState.Instance;
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        List<PartyMember> members = expedition.party.PartyMembers;
        if (!ctx.Check(members.Count >= FightWeapons.Length,
            $"a party of {FightWeapons.Length}", members.Count.ToString()))
        {
            yield break;
        }

        // --- Every weapon draws its own swing pixels, and only those --------

        CheckEveryWeapon(ctx, members[0]);
        CheckOffhand(ctx, members[0]);

        // --- And it shows them on the actor during the fight ---------------

        for (int i = 0; i < FightWeapons.Length; i++)
        {
            // The offhand is cleared so that only the mainhand can draw swing pixels. Full HP
            // keeps each member alive until it has swung.
            members[i].Mainhand = Weapon(FightWeapons[i]).GetScopedId();
            members[i].Offhand = null;
            members[i].CurrHP = members[i].GetFinalStat("maxhp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed)
        {
            yield break;
        }
        BattleController bc = BattleController.Instance;
        foreach (BattleEnemy enemy in bc.enemyUnits)
        {
            // A flat +100000 max HP modifier, then a refill, keeps every enemy alive so the battle
            // cannot end before each member has struck.
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemy.CurrHP = enemy.MaxHP;
        }
        // Only the first FightWeapons.Length members are watched, matching the ones armed above.
        yield return WatchSwings(ctx, bc, members.Take(FightWeapons.Length).ToList());
    }

    // --- Every weapon ------------------------------------------------------

    private static void CheckEveryWeapon(HarnessContext ctx, PartyMember probe)
    {
        // Saved so the probe's own gear goes back on at the end.
        string bareMain = probe.Mainhand, bareOff = probe.Offhand;
        probe.Mainhand = null;
        probe.Offhand = null;
        // The unarmed baseline: each armed sheet is diffed against it frame by frame.
        Sprite[] bare = PartyArt.BattleSheet(probe, Hatless);

        // The overlays enlarge only the swing frames.
        List<string> ids = Directory
            .GetFiles(Path.Combine(Application.streamingAssetsPath, "Data", "Items",
                                   "Equipment", "Weapons"), "*.json")
            .Select(Path.GetFileNameWithoutExtension).OrderBy(s => s).ToList();

        // The idle frame must be square, and windup, strike and offhand strike must share one
        // larger width. For example, a 32x32 idle frame with 48-wide windup, strike and offhand
        // frames passes, but a 40-wide windup fails.
        ctx.Check(bare[Strike].rect.width > bare[0].rect.width
            && bare[0].rect.width == bare[0].rect.height
            && bare[Windup].rect.width == bare[Strike].rect.width
            && bare[OffStrike].rect.width == bare[Strike].rect.width,
            $"the swing frames are wider than the others, which stay {bare[0].rect.height}",
            $"idle {bare[0].rect.width}, windup {bare[Windup].rect.width}, " +
            $"strike {bare[Strike].rect.width}, offhand {bare[OffStrike].rect.width}");

        List<string> broken = new List<string>();
        List<string> cramped = new List<string>();
        foreach (string id in ids)
        {
            EquipmentJson weapon = Weapon(id);
            // A missing entry is recorded and skips the pixel checks, so it fails the summary
            // below instead of throwing.
            if (weapon == null)
            {
                broken.Add(id + ": not in the database");
                continue;
            }
            probe.Mainhand = weapon.GetScopedId();
            Sprite[] sheet = PartyArt.BattleSheet(probe, Hatless);
            foreach (int frame in new[] { Windup, Strike })
            {
                // Only the two mainhand swing frames are scanned for edge contact.
                if (EdgeTexels(sheet[frame]) > 0)
                {
                    // A frame whose visible pixels reach its own edge was cut.
                    cramped.Add($"{id} frame {frame}: {EdgeTexels(sheet[frame])} texels on the edge");
                }
            }

            // A bow raises no extra pose; every other kind sweeps on the windup.
            bool ranged = weapon.subType == "bow";
            // Every count is taken against the bare sheet. Idle, cast and both offhand frames must
            // stay at 0, and strike must be above 0. Windup must be above 0, except for bows,
            // where it must be 0. A sword with windup 0 is broken, and so is a bow with windup 12.
            // A size mismatch yields int.MaxValue, which fails these tests too.
            int idle = Changed(bare[0], sheet[0]);
            int windup = Changed(bare[Windup], sheet[Windup]);
            int strike = Changed(bare[Strike], sheet[Strike]);
            int cast = Changed(bare[Cast], sheet[Cast]);
            int offhand = Changed(bare[OffWindup], sheet[OffWindup])
                + Changed(bare[OffStrike], sheet[OffStrike]);
            ctx.Notes.Add($"{id} ({weapon.subType}): windup {windup}, strike {strike} texels changed");
            if (idle != 0 || cast != 0 || offhand != 0 || strike == 0
                || (ranged ? windup != 0 : windup == 0))
            {
                broken.Add($"{id} ({weapon.subType}): idle {idle}, windup {windup}, " +
                           $"strike {strike}, cast {cast}, offhand {offhand}");
            }
            // Saves the whole texture behind the idle sprite, not only its rect, as
            // weapon_<id>.png in OutDir.
            File.WriteAllBytes(Path.Combine(ctx.OutDir, "weapon_" + id + ".png"),
                               sheet[0].texture.EncodeToPNG());
        }

        // The ids.Count > 0 term makes an empty weapons folder fail instead of passing with
        // nothing checked.
        ctx.Check(ids.Count > 0 && broken.Count == 0,
            $"all {ids.Count} weapons show on the swing frames and nowhere else " +
            "(bows on the strike only)",
            broken.Count == 0 ? string.Join(", ", ids) : string.Join("; ", broken));
        ctx.Check(cramped.Count == 0, "no weapon is cut off at its frame's edge",
            cramped.Count == 0 ? "every swing frame's outer columns and rows are clear" : string.Join("; ", cramped));

        probe.Mainhand = bareMain;
        probe.Offhand = bareOff;
    }

    private static void CheckOffhand(HarnessContext ctx, PartyMember probe)
    {
        // Saved so the probe's own gear is restored after both offhand checks.
        string bareMain = probe.Mainhand, bareOff = probe.Offhand;

        // A Dual Wield dagger in the offhand shows on the offhand swing
        // frames, leaving the mainhand swing untouched.
        probe.Mainhand = Weapon("iron_sword").GetScopedId();
        probe.Offhand = null;
        Sprite[] mainOnly = PartyArt.BattleSheet(probe, Hatless);

        probe.Offhand = Weapon("echo_dagger").GetScopedId();
        Sprite[] withDagger = PartyArt.BattleSheet(probe, Hatless);
        int mainChanged = Changed(mainOnly[Windup], withDagger[Windup])
            + Changed(mainOnly[Strike], withDagger[Strike]);
        int offChanged = Changed(mainOnly[OffWindup], withDagger[OffWindup])
            + Changed(mainOnly[OffStrike], withDagger[OffStrike]);
        ctx.Check(mainChanged == 0 && offChanged > 0,
            "a Dual Wield dagger shows on the offhand swing only",
            $"mainhand frames {mainChanged}, offhand frames {offChanged} texels changed");

        // A shield is not a swing weapon: it shows nowhere.
        EquipmentJson shield = GameDatabase.Instance.Get<EquipmentJson>("offhand:iron_shield");
        // The result of ctx.Check gates the shield test, so a missing shield is reported without
        // dereferencing null.
        if (ctx.Check(shield != null, "the iron shield loads", null))
        {
            probe.Offhand = shield.GetScopedId();
            Sprite[] withShield = PartyArt.BattleSheet(probe, Hatless);
            // Compared with the sword-only sheet, so any shield pixel on either offhand swing
            // frame counts.
            int shieldChanged = Changed(mainOnly[OffWindup], withShield[OffWindup])
                + Changed(mainOnly[OffStrike], withShield[OffStrike]);
            ctx.Check(shieldChanged == 0, "a shield in the offhand swings nothing",
                $"{shieldChanged} texels changed");
        }

        probe.Mainhand = bareMain;
        probe.Offhand = bareOff;
    }

    // --- Watching a fight --------------------------------------------------

    private static IEnumerator WatchSwings(HarnessContext ctx, BattleController bc,
        List<PartyMember> watched)
    {
        // Maps each watched member to its actor. Members whose view is not a BattleActor, or that
        // have no sprite renderer, are left out, and the check below then fails.
        Dictionary<PartyMember, BattleActor> actors = new Dictionary<PartyMember, BattleActor>();
        foreach (BattlePlayer player in bc.playerUnits)
        {
            if (watched.Contains(player.partyMember)
                && BattleStage.ViewFor(player) is BattleActor actor
                && actor.spriteRenderer != null)
            {
                actors[player.partyMember] = actor;
            }
        }
        if (!ctx.Check(actors.Count == watched.Count, "every armed member has a sprite actor",
            $"{actors.Count} of {watched.Count}"))
        {
            yield break;
        }

        HashSet<PartyMember> sawWindup = new HashSet<PartyMember>();
        HashSet<PartyMember> sawStrike = new HashSet<PartyMember>();
        // Unscaled time keeps the 90-second limit in real seconds whatever the time scale is.
        float start = Time.unscaledTime;
        float menuSince = -1f;
        bool aiming = false;
        // The loop stops once every member has struck or 90 seconds pass. Seeing the windup is not
        // needed to stop.
        while (Time.unscaledTime - start < 90f && sawStrike.Count < watched.Count)
        {
            foreach (KeyValuePair<PartyMember, BattleActor> entry in actors)
            {
                PartyMember member = entry.Key;
                BattleActor actor = entry.Value;
                // The sheet is rebuilt every frame and matched with ==, so a hit needs the
                // renderer to show that very Sprite object.
                Sprite[] sheet = PartyArt.BattleSheet(member, null);
                Sprite shown = actor.spriteRenderer.sprite;
                string weapon = Weapon(member.Mainhand)?.id ?? "none";
                // HashSet.Add is false on a repeat, so each member is screenshotted once per frame
                // kind. The screenshot yields, so later actors in this pass are sampled after it.
                if (shown == sheet[Windup] && sawWindup.Add(member))
                {
                    yield return ctx.Screenshot($"windup_{weapon}");
                }
                else if (shown == sheet[Strike] && sawStrike.Add(member))
                {
                    yield return ctx.Screenshot($"strike_{weapon}");
                }
            }

            BattleView view = BattleView.Instance;
            // The menu counts as up only on a player unit's turn, with the command menu root
            // active and the menu reporting itself shown.
            bool menuUp = bc.isTakingTurn && bc.currentUnit != null && !bc.currentUnit.IsEnemy
                && view != null && view.CommandMenuRoot.gameObject.activeInHierarchy
                && view.IsCommandMenuShowing;
            if (aiming && bc.targetSelectorUI.IsSelecting)
            {
                // Confirm the queued attack on the first living enemy, then
                // wait for the next menu.
                bc.targetSelectorUI.ConfirmSelection(bc.enemyUnits.First(e => e.IsAlive()));
                // Resets the timer so the next menu must again stay up half a second before
                // anything acts.
                aiming = false;
                menuSince = -1f;
            }
            else if (!aiming && menuUp)
            {
                // The menu can open for an instant with its buttons pending, the
                // way a human click sees it — hold the action until it has been
                // up more than half a second rather than stacking a second open.
                if (menuSince < 0f)
                {
                    // The menu's first sighting; acting waits until later frames.
                    menuSince = Time.unscaledTime;
                }
                else if (Time.unscaledTime - menuSince > 0.5f)
                {
                    // Starts an attack and flags the target selector to be confirmed on a later
                    // frame.
                    bc.BeginActionSelection("attack");
                    aiming = true;
                }
            }
            else if (!menuUp)
            {
                // A menu that closes resets the wait. A menu that is up for 0.2 s and then closes
                // never triggers an attack.
                menuSince = -1f;
            }
            // One frame per pass, so the sprite sampling and the menu driving both run every
            // frame.
            yield return null;
        }

        foreach (PartyMember member in watched)
        {
            string weapon = Weapon(member.Mainhand)?.id ?? "none";
            bool ranged = Weapon(member.Mainhand)?.subType == "bow";
            // Every watched member, bows included, needs both a windup and a strike sighting. Bows
            // only add text to the label.
            ctx.Check(sawWindup.Contains(member) && sawStrike.Contains(member),
                $"{member.Name} swings the {weapon}: windup and strike frames drawn in the fight"
                + (ranged ? " (no bow raised)" : ""),
                $"windup {sawWindup.Contains(member)}, strike {sawStrike.Contains(member)}");
        }
    }

    // --- Pixels ------------------------------------------------------------

    private static EquipmentJson Weapon(string id)
    {
        // Null or empty gives null. Ids with a colon are used as they are; others get "weapon:".
        // For example, "iron_sword" becomes "weapon:iron_sword" and "offhand:iron_shield" stays as
        // it is.
        return string.IsNullOrEmpty(id) ? null
            : GameDatabase.Instance.Get<EquipmentJson>(id.Contains(":") ? id : "weapon:" + id);
    }

    private static int Changed(Sprite a, Sprite b)
    {
        // Each sprite is read through its textureRect, so only its own frame of the texture is
        // compared.
        Color[] x = Pixels(a), y = Pixels(b);
        if (x.Length != y.Length)
        {
            // Compared sprites are always the same size; anything else must not
            // read as "nothing changed".
            return int.MaxValue;
        }
        // Counts positions whose colours differ under Color's != operator.
        int n = 0;
        for (int i = 0; i < x.Length; i++)
        {
            if (x[i] != y[i])
            {
                n++;
            }
        }
        return n;
    }

    // Visible texels on a sprite frame's outer columns and top row.
    private static int EdgeTexels(Sprite sprite)
    {
        // A texel counts when it is on column 0, column w-1 or row h-1, with alpha above 0 and
        // some colour above 0. Opaque pure black and the bottom row are ignored. In a 48x32 frame,
        // an opaque red texel at (47,10) counts.
        Rect rect = sprite.textureRect;
        int w = (int)rect.width, h = (int)rect.height;
        Color[] p = Pixels(sprite);
        int n = 0;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // GetPixels returns rows from the bottom up, so row h-1 is the top edge.
                Color c = p[y * w + x];
                if ((x == 0 || x == w - 1 || y == h - 1) && c.a > 0f
                    && (c.r > 0f || c.g > 0f || c.b > 0f))
                {
                    n++;
                }
            }
        }
        return n;
    }

    private static Color[] Pixels(Sprite sprite)
    {
        Rect rect = sprite.textureRect;
        return sprite.texture.GetPixels((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height);
    }
}
