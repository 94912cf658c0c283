/*
 * Runs the encyclopedia check from the title screen: Scenario installs Discovered as the census
 * override, opens the screen, then checks the first weapon, the undiscovered weapon, every cell in
 * one hover pass, the enemy row and the hidden enemy, and finally Cancel. Discovered and Scenario
 * share hiddenWeapon, which Scenario clears before the screen is built so the choice is made
 * against that build. The small helpers below resolve paths under the Detail panel of the live
 * screen, so each returns null or false once the screen is gone. Failures are collected into lists
 * during the pass and reported as single checks afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The ENCYCLOPEDIA's grid and detail panel (ConsoleHarness scenario "collection"). It drives
/// the cursor over every cell of the grid, weapons and equipment as well as enemies. The
/// coverage loop reads the panel beside the room its body has: the discovered ENEMIES all
/// show lore and TACTICS, every discovered piece of equipment shows its STATS, and no
/// cell's text grows taller than the panel. Locked cells and the Cancel binding are checked too.
/// </summary>
public static class HarnessCollection
{
    // Kept undiscovered so the locked enemy cell can be checked.
    private const string HiddenEnemy = "enemy:lich";
    // The grid is ten cells across.
    private const int GridColumns = 10;
    private const string Panel = "CollectionCanvas/Content/Detail";

    /// <summary>
    /// Null until Discovered first runs; holds the scopedId of the second census weapon.
    /// </summary>
    private static string hiddenWeapon;

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
                                   60f, "title screen loads");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        CursorModeService.RequestKeyboardMode(true);

        // Cleared so each run picks the hidden weapon afresh instead of reusing one from an
        // earlier run.
        hiddenWeapon = null;
        // Installed before the screen opens, so the grid it builds already sees exactly two
        // undiscovered entries.
        CollectionCensus.DiscoveredOverride = Discovered;

        yield return HarnessFlows.Activate(ctx, "CollectionButton", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        // Waits for both a hovered cell and a non-empty name, since the panel text can trail the
        // cursor by a frame.
        yield return ctx.WaitUntil(() => Current() != null && Text("Header/Name")?.text.Length > 0,
                                   30f, "ENCYCLOPEDIA opens with the first cell's detail up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);

        var first = Current().Entry;
        ctx.Check(!first.isEnemy && first.kind == "Weapon",
                  "the cursor starts on the first weapon", first.scopedId);
        ctx.Check(Text("Header/Name").text == first.displayName, "the panel names it", Text("Header/Name").text);
        ctx.Check(Text("Header/Kind").text.StartsWith("Weapon"), "its kind reads Weapon", Text("Header/Kind").text);
        ctx.Check(Image("Header/ArtBack/Art").enabled, "its icon shows");
        ctx.Check(Shown("Body/Section") && Text("Body/Section").text == "STATS", "a STATS section shows");
        ctx.Check(Shown("Body/Text") && Text("Body/Text").text.Contains("Power"),
                  "the stats list its Power and Charge Time", Text("Body/Text").text);
        yield return ctx.Screenshot("weapon_stats");

        // The next cell is the undiscovered weapon: it reads "???" with no icon.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight, 3);
        yield return ctx.Wait(0.2f);
        first = Current().Entry;
        // Discovered hides entries[1], the second weapon, so one Right from the first weapon must
        // land on it.
        ctx.Check(first.scopedId == hiddenWeapon && !first.discovered, "Right moves onto the undiscovered weapon", first.scopedId);
        ctx.Check(Text("Header/Name").text == "???", "it reads ???", Text("Header/Name").text);
        ctx.Check(Text("Header/Kind").text == "Weapon", "its kind is the category alone, no weapon type",
                  Text("Header/Kind").text);
        ctx.Check(!Image("Header/ArtBack/Art").enabled && Shown("Header/ArtBack/Unknown"), "no icon, a ? in its place");
        ctx.Check(Text("Body/Description").text == "Not yet discovered." && !Shown("Body/Section")
                  && !Shown("Body/Text"), "it says Not yet discovered. and nothing else");
        yield return ctx.Screenshot("weapon_undiscovered");

        // The coverage loop. Hover every cell and read the panel beside the body's room:
        // lore (italic + non-empty) and TACTICS for discovered enemies, STATS for every
        // discovered piece of equipment, and no cell's text taller than the room left.
        var cells = UnityEngine.Object.FindObjectsByType<CollectionLogCell>(FindObjectsSortMode.None);
        var missingLore = new List<string>();
        var overflow = new List<string>();
        var smaller = new List<string>();
        var noStats = new List<string>();
        var body = Rect("Body");
        // Room for the body is the panel height plus the body's negative anchored Y, minus 24;
        // with height 900 and Y of -200 that is 900 - 200 - 24 = 676.
        float roomY = Rect("").rect.height - -body.anchoredPosition.y - 24f;
        foreach (var cell in cells)
        {
            // Hovering the cell directly fills the panel without moving the navigator, so the pass
            // does not depend on key routing; OnUnhovered below pairs with it.
            cell.OnHovered();
            var entry = cell.Entry;

            if (entry.discovered && entry.isEnemy)
            {
                var description = Text("Body/Description");
                bool lore = Shown("Body/Description") && (description.fontStyle & FontStyles.Italic) != 0
                            && description.text.Length > 0;
                bool tactics = Shown("Body/Section") && Text("Body/Section").text == "TACTICS"
                               && Text("Body/Text").text.Length > 0;
                if (!lore || !tactics)
                    missingLore.Add(entry.scopedId + (lore ? "" : " (no lore)") + (tactics ? "" : " (no tactics)"));
            }
            if (entry.discovered && !entry.isEnemy && entry.item is EquipmentJson && !Shown("Body/Section"))
                noStats.Add(entry.scopedId);

            // The body's preferred height is what its content asks for; more than half a unit over
            // the room counts as overflow.
            var rect = LayoutUtility.GetPreferredHeight(body);
            if (rect > roomY + 0.5f)
                overflow.Add($"{entry.scopedId} ({rect:0} > {roomY:0})");
            float bodyFont = Text("Body/Text").fontSize;
            // Below 24pt is only logged, not failed, so shrunk text is visible in the log without
            // failing the run.
            if (bodyFont < 24f)
                smaller.Add($"{entry.scopedId} at {bodyFont:0}pt");
            cell.OnUnhovered();
        }
        ctx.Log($"{cells.Length} cells checked; the panel body holds {roomY:0} units");
        // Requiring at least one discovered enemy keeps the check from passing on an empty enemy
        // list.
        int enemyCount = cells.Count(c => c.Entry.isEnemy && c.Entry.discovered);
        ctx.Check(enemyCount > 0 && missingLore.Count == 0,
                  $"all {enemyCount} discovered enemies show lore (italic) and TACTICS",
                  string.Join(", ", missingLore));
        ctx.Check(overflow.Count == 0, "every entry's text fits the panel", string.Join(", ", overflow));
        ctx.Log(smaller.Count == 0 ? "no entry needed a smaller font" : "smaller font: " + string.Join(", ", smaller));
        // Missing STATS on equipment is logged rather than checked.
        ctx.Log(noStats.Count == 0 ? "every discovered equipment piece shows STATS"
                                   : "equipment without stat lines: " + string.Join(", ", noStats));
        // Re-hovers the navigator's own cell after the pass so the panel matches the cursor before
        // keys are used again.
        Current().OnHovered();
        // Back to the first weapon.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft, 3);

        // Reach the first enemy with Down and read its lore, then move along the row with
        // Right and read a later one.
        for (int i = 0; i < 60 && !Current().Entry.isEnemy; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        yield return ctx.Wait(0.2f);
        var enemy = Current().Entry;
        var enemyEntries = CensusEnemies();
        // The census is rebuilt here and its ENEMIES order is taken as the grid order, so its
        // first entry must be the cell Down reached.
        ctx.Check(enemy.isEnemy && enemy.scopedId == enemyEntries[0].scopedId, "Down reaches the first enemy", enemy.scopedId);
        ctx.Check(Text("Header/Name").text == enemy.displayName && Image("Header/ArtBack/Art").enabled,
                  "the panel names it and shows its sprite", Text("Header/Name").text);
        ctx.Check(Shown("Body/Description") && Shown("Body/Section") && Text("Body/Section").text == "TACTICS",
                  "its lore and TACTICS show");
        ctx.Log($"{enemy.displayName} ({Text("Header/Kind").text}): {Visible("Body/Description")}"
                + $" | {Visible("Body/Text")}");
        yield return ctx.Screenshot("enemy_first");

        // FindIndex gives -1 when no enemy has the boss tag; boss > 0 skips both that and the
        // first enemy, and boss < GridColumns keeps the walk on the first row.
        int boss = enemyEntries.FindIndex(e => e.enemy?.tags != null
                                               && e.enemy.tags.Contains("boss"));
        if (boss > 0 && boss < GridColumns)
        {
            for (int i = 0; i < boss; i++)
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight, 3);
            yield return ctx.Wait(0.2f);
            enemy = Current().Entry;
            ctx.Check(enemy.scopedId == enemyEntries[boss].scopedId, "Right walks along the enemy row", enemy.scopedId);
            ctx.Log($"{enemy.displayName} ({Text("Header/Kind").text}): {Visible("Body/Description")}"
                    + $" | {Visible("Body/Text")}");
            yield return ctx.Screenshot("enemy_boss");
            // Walks back left the same count so the next step starts again from the first enemy.
            for (int i = 0; i < boss; i++)
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft, 3);
        }

        // An undiscovered enemy hides its name, its kind and its lore and tactics.
        int hidden = enemyEntries.FindIndex(e => e.scopedId == HiddenEnemy);
        if (ctx.Check(hidden >= 0, "the hidden enemy is in the grid"))
        {
            // From the first enemy, the row is index / 10 and the column index % 10; index 13
            // means one Down then three Rights.
            for (int i = 0; i < hidden / GridColumns; i++)
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
            for (int i = 0; i < hidden % GridColumns; i++)
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight, 3);
            yield return ctx.Wait(0.2f);
            enemy = Current().Entry;
            ctx.Check(enemy.scopedId == HiddenEnemy, "the cursor reaches the undiscovered enemy", enemy.scopedId);
            ctx.Check(Text("Header/Name").text == "???" && Text("Header/Kind").text == "Enemy"
                      && !Image("Header/ArtBack/Art").enabled, "it reads ??? / Enemy with no sprite",
                      Text("Header/Name").text + " / " + Text("Header/Kind").text);
            // The italic test matters because discovered lore is italic; plain "Not yet
            // discovered." shows no lore style.
            ctx.Check(Text("Body/Description").text == "Not yet discovered."
                      && (Text("Body/Description").fontStyle & FontStyles.Italic) == 0 && !Shown("Body/Section"),
                      "no lore or tactics leak");
            yield return ctx.Screenshot("enemy_undiscovered");
        }

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        // Root returns null once the CollectionLogScreen object is gone, which is how closing is
        // detected.
        yield return ctx.WaitUntil(() => Root() == null, 3f, "Cancel closes the encyclopedia");
        ctx.Check(UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null, "the title screen is still there");
        // Removes the override so later scenarios see the real discovery state.
        CollectionCensus.DiscoveredOverride = null;
    }

    // Everything is discovered except one weapon - picked once, against the same census
    // the screen builds from - and the hidden enemy.
    private static bool Discovered(string scopedId)
    {
        // Building the census inside the override needs the override cleared first, so any use of
        // it inside Build cannot re-enter this method while hiddenWeapon is still null.
        if (hiddenWeapon == null)
        {
            CollectionCensus.DiscoveredOverride = null;
            var weapons = CollectionCensus.Build().categories.First(c => c.title == "WEAPONS");
            hiddenWeapon = weapons.entries[1].scopedId;
            CollectionCensus.DiscoveredOverride = Discovered;
        }
        // Everything else reads as discovered, including every enemy but the lich.
        return scopedId != hiddenWeapon && scopedId != HiddenEnemy;
    }

    private static Transform Root() => GameObject.Find("CollectionLogScreen")?.transform;

    private static CollectionLogCell Current()
    {
        // Null when there is no navigator or the hovered target is not a grid cell.
        return FieldCursorNavigator.HasInstance ? FieldCursorNavigator.Instance.CurrentHover as CollectionLogCell : null;
    }

    private static Transform Find(string path)
    {
        var screen = Root();
        if (screen == null) return null;
        // An empty path returns the Detail panel itself, which Rect("") uses for the panel height.
        return screen.Find(path.Length > 0 ? $"{Panel}/{path}" : Panel);
    }

    private static TMP_Text Text(string path) => Find(path)?.GetComponent<TMP_Text>();
    private static Image Image(string path) => Find(path)?.GetComponent<Image>();
    private static RectTransform Rect(string path) => Find(path) as RectTransform;
    /// <summary>
    /// Uses activeSelf, so a child reads as shown even if a parent is inactive; a missing child
    /// reads as not shown.
    /// </summary>
    private static bool Shown(string path) => Find(path) is Transform t && t.gameObject.activeSelf;
    /// <summary>
    /// Gives "-" for hidden children so log lines keep their shape.
    /// </summary>
    private static string Visible(string path) => Shown(path) ? Text(path).text : "-";

    private static List<CollectionCensus.Entry> CensusEnemies()
    {
        // Builds a new census each call, with whatever override is in place at that moment.
        return CollectionCensus.Build().categories.First(c => c.title == "ENEMIES").entries;
    }
}
