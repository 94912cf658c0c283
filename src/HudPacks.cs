using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// Where HUD packs live and what the chooser offers: the two built-in HUDs
/// first, then every installed pack. The chosen id is stored in the profile.
public static class HudPacks
{
    public const string Classic = "classic";
    public const string Smash = "smash";

    public static string Root => Path.Combine(Application.streamingAssetsPath, "Huds");

    private static List<HudPack> packs;
    public static IReadOnlyList<HudPack> Packs
    {
        get
        {
            if (packs == null) Reload();
            return packs;
        }
    }

    public static void Reload()
    {
        packs = new List<HudPack>();
        if (Directory.Exists(Root))
        {
            foreach (var dir in System.Linq.Enumerable.OrderBy(Directory.GetDirectories(Root), d => d, StringComparer.OrdinalIgnoreCase))
            {
                var pack = HudPack.Load(dir);
                if (pack == null) continue;
                // Packs may not take a built-in id.
                if (pack.Id == Classic || pack.Id == Smash) continue;
                // Folders are scanned in name order, so the first folder with an id keeps it.
                if (System.Linq.Enumerable.Any(packs, p => p.Id == pack.Id))
                {
                    Debug.LogWarning($"[HudPacks] two packs use the id '{pack.Id}'; {dir} is skipped");
                    continue;
                }
                packs.Add(pack);
            }
        }
        // Ties on order are broken by id, so the list is stable.
        packs.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.CompareOrdinal(a.Id, b.Id));
    }

    /// What the chooser offers: the two built-ins first (they are the game's own
    /// HUDs), then packs in their own `order`.
    public static List<string> Ids => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(new[] { Classic, Smash }, System.Linq.Enumerable.Select(Packs, p => p.Id)));

    public static HudPack Find(string id) =>
        !string.IsNullOrEmpty(id) ? System.Linq.Enumerable.FirstOrDefault(Packs, p => p.Id == id) : null;

    /// The name to show. The pack's own `name` wins; an id with no installed
    /// pack is shown upper-cased.
    public static string Label(string id) =>
        id == Classic ? "CLASSIC"
        : id == Smash ? "SMASH"
        : Find(id)?.Name ?? id.ToUpperInvariant();

    private static string sessionChoice;

    /// The chosen HUD: this session's pick, else the stored one, else Classic.
    /// A stored pack that has been uninstalled falls back to Classic rather than
    /// erroring.
    public static string Chosen
    {
        get
        {
            // The session pick comes before the stored profile value.
            string id = sessionChoice ?? ProfileService.BattleHudStyle;
            if (string.IsNullOrEmpty(id)) return Classic;
            id = id.ToLowerInvariant();
            // Ids no longer installed fall back to Classic.
            return id == Classic || id == Smash || Find(id) != null ? id : Classic;
        }
    }

    /// Store the pick in the profile and for this session.
    public static void SetChosen(string id)
    {
        sessionChoice = id;
        ProfileService.SetBattleHudStyle(id);
    }

    /// The next chooser value in either direction, wrapping.
    public static string Step(int direction)
    {
        var ids = Ids;
        // An unknown current id counts as position 0.
        int at = Mathf.Max(0, ids.IndexOf(Chosen));
        // The double modulo keeps a negative step in range: at 0, direction -1 with 4 ids gives 3.
        return ids[((at + direction) % ids.Count + ids.Count) % ids.Count];
    }

    /// The pack in force *right now*, latched rather than recomputed, so it does
    /// not follow the chooser while a pick is pending. `Current` stays null for
    /// a built-in HUD.
    public static HudPack Current { get; private set; }
    public static string CurrentId { get; private set; } = Classic;

    public static void Latch()
    {
        // This is the only place Current changes; until then it does not follow the chooser.
        CurrentId = Chosen;
        Current = Find(CurrentId);
    }
}

/// What happens when the HUD choice changes: the Options view is reopened so
/// the change shows behind it.
public static class HudSwitch
{
    public const string Page = "graphics";
    public const string Row = "BattleHud";

    /// One-shot position for the next Options open.
    private static (string page, string row)? start;

    public static void Changed()
    {
        // The start screen is tried first; the field handler only when there is no start screen.
        if (StartScreen.Current != null) StartScreen.Current.ReopenOptionsForHud();
        else if (FieldInputHandler.Instance != null) FieldInputHandler.Instance.ReopenForHud();
    }

    public static void OpenNextOptionsAt(string page, string row) => start = (page, row);

    public static (string page, string row)? TakeStart()
    {
        // Reading the position clears it, so it applies to one open only.
        var s = start; start = null; return s;
    }
}
