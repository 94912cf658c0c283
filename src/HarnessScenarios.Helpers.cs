/*
 * Static helpers for harness scenarios that read UI text, measure on-screen layout and query game
 * state so that scenario checks can compare and report what the game shows. Text lookups search a
 * component's TextMeshPro children, including inactive ones, and match the child GameObject's name
 * exactly. FindCrowdedColumns builds on TryGlyphBounds to compare the world-space edges of two
 * text columns in each row. Most helpers read singletons such as FieldMenu.Instance,
 * BattleView.Instance and ExpeditionState.Instance directly, so they expect those to exist when
 * called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public static partial class HarnessScenarios
{
    /// <summary>
    /// Divides the charge by the member's final stat and rounds up to whole seconds, e.g. charge 10
    /// with stat 4 gives 2.5, reported as 3.
    /// </summary>
    internal static int ChargeSeconds(PartyMember m, float charge, string stat)
        => UnityEngine.Mathf.CeilToInt(charge / m.GetFinalStat(stat));

    /// <summary>
    /// Returns the placeholder "&lt;missing&gt;" rather than null when no child text has that name,
    /// so summaries stay readable.
    /// </summary>
    internal static string ChildText(Component row, string child)
        => row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == child)?.text ?? "<missing>";

    internal static string NameChargeSummary(IEnumerable<Component> rows)
        => string.Join("; ", rows.Select(r => ChildText(r, "Name") + "=" + ChildText(r, "Charge Time")));

    /// <summary>
    /// True once the harness flow reports the battle over or the victory screen is up, whichever
    /// comes first.
    /// </summary>
    internal static bool ActionListBattleOver() => HarnessFlows.BattleOver() || BattleView.Instance.IsVictoryScreenShowing;

    internal static TMP_Text FindChildText(Component row, string child)
        => row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == child);

    /// <summary>
    /// Left and right start at opposite extremes so the first visible glyph sets both; on a false
    /// return they keep those sentinel values and glyph stays 0.
    /// </summary>
    internal static bool TryGlyphBounds(TMP_Text t, out float left, out float right, out float glyph)
    {
        left = float.MaxValue;
        right = float.MinValue;
        glyph = 0f;
        if (t == null || string.IsNullOrEmpty(t.text))
            return false;
        // Rebuilds the text mesh so textInfo matches the current text before reading character
        // positions.
        t.ForceMeshUpdate(false, false);
        int visible = 0;
        for (int i = 0; i < t.textInfo.characterCount; i++)
        {
            TMP_CharacterInfo ch = t.textInfo.characterInfo[i];
            // Invisible characters such as spaces are skipped, so they neither widen the bounds
            // nor count toward the average width.
            if (!ch.isVisible)
                continue;
            left = Mathf.Min(left, t.transform.TransformPoint(ch.bottomLeft).x);
            right = Mathf.Max(right, t.transform.TransformPoint(ch.topRight).x);
            visible++;
        }
        if (visible == 0)
            return false;
        // Average width per visible glyph, e.g. edges at 100 and 160 with 6 visible characters
        // give 10.
        glyph = (right - left) / visible;
        return true;
    }

    /// <summary>
    /// Returns one entry per row whose two columns both have visible text and whose gap is under
    /// half an average glyph width; rows missing either column are skipped.
    /// </summary>
    internal static List<string> FindCrowdedColumns(IEnumerable<Component> rows, string leftCol, string rightCol)
    {
        var crowded = new List<string>();
        foreach (Component row in rows)
        {
            float leftStart, leftEnd, rightStart, rightEnd, glyph;
            if (TryGlyphBounds(FindChildText(row, leftCol), out leftStart, out leftEnd, out glyph)
                && TryGlyphBounds(FindChildText(row, rightCol), out rightStart, out rightEnd, out glyph))
            {
                // The glyph out value is overwritten by each call, so measuring the left column
                // again makes the threshold use its glyph width; for a "Name" left column the
                // right column's width is kept.
                if (leftCol != "Name")
                    TryGlyphBounds(FindChildText(row, leftCol), out leftStart, out leftEnd, out glyph);
                // Gap from the left column's right edge to the right column's left edge; it is
                // negative when they overlap.
                float gap = rightStart - leftEnd;
                // With glyph 10 the threshold is 5, so a gap of 3 is reported as "gap 3 < 5".
                if (gap < glyph * 0.5f)
                {
                    crowded.Add(FindChildText(row, "Name")?.text + ": " + FindChildText(row, leftCol).text + "|"
                        + FindChildText(row, rightCol).text + " "
                        + string.Format("gap {0:0.#} < {1:0.#}", gap, glyph * 0.5f));
                }
            }
        }
        return crowded;
    }

    internal static string RowsSummary(IEnumerable<Component> rows)
        => string.Join("; ", rows.Select(r => FindChildText(r, "Name")?.text + " " + FindChildText(r, "Type")?.text + " "
            + FindChildText(r, "Cost")?.text + "|" + FindChildText(r, "Charge Time")?.text));

    /// <summary>
    /// A null child name takes the first text found in the hierarchy; the result is trimmed, or
    /// null if nothing matched.
    /// </summary>
    internal static string ChildLabel(Component c, string child)
        => c.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => child == null || t.name == child)?.text?.Trim();

    internal static string Describe(MonoBehaviour mb)
    {
        // The cast checks for a real null reference first; without it a plain null would fall
        // through to Unity's equality and be reported as "DESTROYED".
        if ((object)mb == null)
            return "nothing";
        if (mb == null)
            return "DESTROYED";
        switch (mb)
        {
            case JobEntry job:
                return "job:" + job.Job?.jobId;
            case JobSigilEntry sigil:
                return "sigil:" + ChildLabel(sigil, "Name");
            case FieldMenuPartyEntry entry:
                return "unit:" + entry.partyMember?.Name;
            case FieldMenuMainButton button:
                return "button:" + ChildLabel(button, null);
            default:
                return mb.GetType().Name + ":" + mb.name;
        }
    }

    /// <summary>
    /// A null camera treats the world position directly as screen coordinates, which matches a
    /// screen-space overlay canvas.
    /// </summary>
    internal static Vector2 ScreenPoint(MonoBehaviour mb)
        => RectTransformUtility.WorldToScreenPoint(null, mb.transform.position);

    internal static string JobInfo(JobEntry e) => JobEntry.BuildJobInfo(e.Job).Trim();

    internal static Rect ScreenRect(Component c)
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        // are the minimum and maximum; the cast requires a RectTransform.
        var corners = new Vector3[4];
        ((RectTransform)c.transform).GetWorldCorners(corners);
        Vector2 min = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
        Vector2 max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    internal static HoverSelectable HoverOf(MonoBehaviour mb) => mb.GetComponent<HoverSelectable>();

    internal static void PointerExit(MonoBehaviour mb)
        => HoverOf(mb).OnPointerExit(new PointerEventData(EventSystem.current));

    /// <summary>
    /// Only active buttons directly under "FieldMenuMainButtons" count, ordered top to bottom by
    /// world height.
    /// </summary>
    internal static string[] MainButtonLabels()
        => FieldMenu.Instance.GetComponentsInChildren<HoverButton>(false)
            .Where(b => b.transform.parent.name == "FieldMenuMainButtons")
            .OrderByDescending(b => b.transform.position.y)
            .Select(b => ChildLabel(b, null))
            .ToArray();

    /// <summary>
    /// Includes inactive buttons; First throws if no matching Exit button exists.
    /// </summary>
    internal static string ExitButtonLabel()
        => ChildLabel(FieldMenu.Instance.GetComponentsInChildren<HoverButton>(true)
            .First(b => b.name == "Exit" && b.transform.parent.name == "FieldMenuMainButtons"), null);

    internal static bool MapBattleOver() => HarnessFlows.BattleOver() || BattleView.Instance.IsVictoryScreenShowing;

    /// <summary>
    /// Picks the node of that type with the lowest y, breaking ties by lowest x; null when none
    /// matches.
    /// </summary>
    internal static Map.MapNode FirstMapNode(Map.NodeType type)
        => Map.MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == type)
            .OrderBy(n => n.Node.point.y)
            .ThenBy(n => n.Node.point.x)
            .FirstOrDefault();

    internal static bool MapNodeBattleOver() => HarnessFlows.BattleOver() || BattleView.Instance.IsVictoryScreenShowing;

    /// <summary>
    /// Unity's overloaded equality treats a missing or destroyed Canvas as absent.
    /// </summary>
    internal static bool IsRaised(FieldMenuPartyEntry e)
    {
        // The entry counts as raised only when its own Canvas overrides the sorting order.
        Canvas canvas = e.GetComponent<Canvas>();
        return canvas != null && canvas.overrideSorting;
    }

    internal static string DescribeHover(MonoBehaviour mb)
    {
        if (mb == null)
            return "nothing";
        var view = mb as IBattleUnitView;
        // Non-unit hovers show the GameObject name, marked "(hidden)" when inactive in the
        // hierarchy.
        if (view == null)
            return mb.gameObject.name + (mb.gameObject.activeInHierarchy ? "" : "(hidden)");
        return view.Unit?.UnitName + (view.Unit != null && view.Unit.IsEnemy ? "(enemy)" : "");
    }

    /// <summary>
    /// Collapses any "&lt;…&gt;d__N" fragment to "&lt;routine&gt;" so step names compare the same
    /// whatever the numeric suffix.
    /// </summary>
    internal static string StepName(BattleSim.Step step)
        => Regex.Replace(step.What, "<[^>]*>d__\\d+", "<routine>");

    internal static double SumPhases(System.Func<AgentTiming.Phase, double> f)
        => AgentTiming.Phases.Values.Sum(f);

    /// <summary>
    /// The lead is always the first party member.
    /// </summary>
    internal static PartyMember Lead() => ExpeditionState.Instance.party.PartyMembers[0];
    internal static PassiveInstance DarkGrowth()
    {
        // TryGetValue leaves pi null when the lead lacks the passive.
        Lead().AllKnownPassives.TryGetValue("dark_growth", out PassiveInstance pi);
        return pi;
    }
    internal static string DarkGrowthBonus()
    {
        var pi = DarkGrowth();
        // Reports "missing" when either the passive or its "dark_growth_bonus" variable is absent.
        return pi != null && pi.persistentVariables.TryGetValue("dark_growth_bonus", out var db) ? db.ToPrintString() : "missing";
    }
    internal static string DarkGrowthState()
    {
        var pi = DarkGrowth();
        return pi == null ? "no Dark Growth"
            : $"bonus {DarkGrowthBonus()}, learned {pi.learned}, gear {pi.grantedByEquipment}, maxhp {Lead().GetFinalStat("maxhp")}";
    }

    internal static void ReloadRun(bool viaDisk)
    {
        RunSaveData d;
        // The disk path round-trips through Save and Load; the other path rebuilds from an
        // in-memory snapshot, so both reload routes can be exercised.
        if (viaDisk) { RunSaveService.Save(); d = RunSaveService.Load(); }
        else d = RunSaveService.FromSnapshot(RunSaveService.Snapshot());
        RunSaveService.ApplyToExpeditionState(d, ExpeditionState.Instance);
        foreach (var pi in Lead().GetEquipmentPassiveInstances()) { }
    }

    internal static Transform ExitTransform()
    {
        // Returns null when no field menu exists; otherwise the first descendant named "Exit",
        // active or not.
        if (FieldMenu.Instance == null)
            return null;
        return FieldMenu.Instance.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Exit");
    }

    internal static string ExitText() => ExitTransform()?.GetComponentInChildren<TMP_Text>(true)?.text;

    internal static bool OnStartScreen() => Object.FindAnyObjectByType<StartScreen>() != null;

    internal static string PointerHoverName() => (HoverSelectable.PointerHover as Component)?.gameObject.name ?? "nothing";

    /// <summary>
    /// Precondition: the Exit transform must exist and be a RectTransform, or the cast or
    /// GetComponentInParent fails.
    /// </summary>
    internal static Vector2 ExitScreenPoint(float heightsAbove)
    {
        var rect = (RectTransform)ExitTransform();
        Canvas canvas = rect.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera; other render modes use the canvas's world camera
        // for projection.
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // Midpoints of the bottom edge (corners 0 and 3) and top edge (corners 1 and 2).
        Vector2 bottom = RectTransformUtility.WorldToScreenPoint(cam, (corners[0] + corners[3]) / 2f);
        Vector2 top = RectTransformUtility.WorldToScreenPoint(cam, (corners[1] + corners[2]) / 2f);
        // The centre plus heightsAbove button heights, e.g. bottom y 100 and top y 140 give 120 at
        // 0 and 160 at 1.
        return (bottom + top) / 2f + (top - bottom) * heightsAbove;
    }

    internal static bool BackOnStartScreen() => Object.FindAnyObjectByType<StartScreen>() != null;

    internal static List<string> SellableIds() => ShopStock.Sellable().Select(s => s.itemId).ToList();

    internal static bool IsSharpened(BattleUnit u)
        => u.member.GetAllActiveStatuses().Any(s => s.Header.Id == "sharpened");

    internal static bool HasManaHunger(BattleUnit u)
        => u.member.GetAllActiveStatuses().Any(s => s.Header.Id == "mana_hunger");

    internal static StatusInstance Burn(BattleUnit u)
        => u.member.GetAllActiveStatuses().FirstOrDefault(s => s.Header.Id == "burn");

    internal static bool BattleRunning()
        => BattleController.Instance != null && BattleController.Instance.battleInProgress;

    /// <summary>
    /// Sums matching modifier values, giving 0 when none exist.
    /// </summary>
    internal static float WindUpShift(BattleUnit u, string stat)
        => u.battleModifiers.Where(m => m.Source == "wind_up_key_shift" && m.StatId == stat).Sum(m => m.Value);

    /// <summary>
    /// The non-greedy match removes each tag separately, so "a &lt;b&gt;bold&lt;/b&gt; word"
    /// becomes "a bold word".
    /// </summary>
    internal static string StripTags(string s) => Regex.Replace(s, "<.*?>", string.Empty);

    internal static int CureInfusions(BattleUnit u) => u.Infusions.Count(i => i.Id == "cure");

    internal static bool IsJumping(BattleUnit u) => u.member.HasStatus("jump");

    internal static string UnitNames(IEnumerable<BattleUnit> units) => string.Join(", ", units.Select(u => u.UnitName));

    internal static string NavigatorHoverName() => (FieldCursorNavigator.Instance.CurrentHover as MonoBehaviour)?.name;

    internal static string AscensionHeader()
    {
        // GameObject.Find only returns active objects, so a hidden picker also yields null.
        GameObject picker = GameObject.Find("AscensionPicker");
        if ((object)picker == null)
            return null;
        return picker.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == "Header")?.text;
    }

    /// <summary>
    /// Adds the counts of every stack with that item id, giving 0 when none exist.
    /// </summary>
    internal static int ReviveSeedCount()
        => ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == "consumable:revive_seed").Sum(s => s.count);

    internal static string InventorySummary()
        => string.Join(", ", ExpeditionState.Instance.Inventory.GetAll().Select(s => string.Format("{0} x{1}", s.itemId, s.count)));

    internal static string StripRichText(string text) => Regex.Replace(text, "<.*?>", string.Empty);
}
