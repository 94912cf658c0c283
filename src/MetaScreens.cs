using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Screens opened by id over whatever is already showing, each waiting to report a choice or a
/// cancellation.
///
/// Each entry holds the screen's id and the live screen opened from it, the `chosen` and
/// `cancelled` continuations, and a context object the caller can read back while it is open.
/// A screen leaves through Finish, which is where the continuations are called. Only one screen
/// per id is open at a time.
///
/// While any such screen is open, the screen that was on top when it opened stays hidden; it is
/// shown again once the last one has closed.
/// </summary>
public static class MetaScreens
{
    /// <summary>
    /// Ids compare without regard to case, so "Unlocks" and "unlocks" are the same entry and cannot
    /// be open together.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries =
        new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Screens hidden by entries that hide what is under them; shared by all entries and emptied
    /// only when none of those entries is still open.
    /// </summary>
    private static readonly List<UiScreen> Hidden = new List<UiScreen>();

    private sealed class Entry
    {
        public string Id;
        public UiScreen Screen;
        public Action<object> Chosen;
        public Action Cancelled;
        public object Context;
        /// <summary>
        /// Set once the entry has left through Finish; guards against a second Finish and a late
        /// build after an early close.
        /// </summary>
        public bool Done;
        public bool HidesUnder;
    }

    public static bool IsOpen(string id)
    {
        return Entries.ContainsKey(id);
    }

    /// <summary>
    /// Whether any open screen from this system is hiding what was under it.
    /// </summary>
    public static bool Busy
    {
        get { return Entries.Values.Any(e => e.HidesUnder); }
    }


    /// <summary>
    /// The context the screen for `id` was opened with, or null.
    /// </summary>
    public static object Context(string id)
    {
        Entry e;
        return Entries.TryGetValue(id, out e) ? e.Context : null;
    }

    public static UiScreen Screen(string id)
    {
        Entry e;
        return Entries.TryGetValue(id, out e) ? e.Screen : null;
    }

    /// <summary>
    /// Open a screen file by id over everything already on screen.
    ///
    /// Returns false if there is no host or no such screen. If a screen with this id is already
    /// open, nothing more is done and true is returned.
    /// </summary>
    public static bool TryOpen(string id, int sortingOrder, Action<object> chosen,
                               Action cancelled, object context = null)
    {
        UiHost host = UiHost.Current;
        if (host == null || !host.HasScreen(id))
            return false;

        // Checked after the host test, so an id already open still returns false when the host has
        // gone away.
        if (Entries.ContainsKey(id))
            return true;

        // The entry is registered before the screen exists, so IsOpen and Finish work during the
        // asynchronous load.
        Entry e = new Entry { Id = id, Chosen = chosen, Cancelled = cancelled, Context = context, HidesUnder = true };
        Entries[id] = e;
        if (id == "encyclopedia")
            UiGame.ForgetCensus();

        if (GameDatabase.Instance != null) { Build(e, host, sortingOrder); return true; }

        // The databases are not up yet: bring the persistent data up first, then build the screen.
        MetaScreens.Runner.Get().StartCoroutine(StandUpThenBuild(e, host, sortingOrder));
        return true;
    }

    private static IEnumerator StandUpThenBuild(Entry e, UiHost host, int sortingOrder)
    {
        yield return LoadingScreen.StandUpPersistentData();
        // Finish may have run while loading; building now would open a screen nobody waits for.
        if (e.Done) yield break;                         // the caller closed it while the world came up

        if (GameDatabase.Instance == null)
        {
            Debug.LogError("[MetaScreens] The databases never came up; " + e.Id + " unavailable.");
            Finish(e.Id, false, null);                   // so whatever was waiting gets the answer it can act on
            yield break;
        }

        Build(e, host, sortingOrder);
    }

    private static void Build(Entry e, UiHost host, int sortingOrder)
    {
        // Read before OpenScreen, because afterwards the top is the new screen itself.
        UiScreen under = UiScreen.Top;                   // what was showing, to hide under the new screen

        UiScreen screen = host.OpenScreen(e.Id, null, sortingOrder);
        // A failed open still ends through Finish, so the caller's `cancelled` runs and the entry
        // is removed.
        if (screen == null) { Finish(e.Id, false, null); return; }
        e.Screen = screen;

        Block(screen);

        // A screen already hidden by another entry is not added twice, so Restore shows it once.
        if (e.HidesUnder && under != null && under != screen && !Hidden.Contains(under))
        {
            under.SetHidden(true);
            Hidden.Add(under);
        }

        // Subscribed last; a close from any source then runs Closed, which either restores or
        // cancels.
        screen.Closed += () => Closed(e);
    }

    /// <summary>
    /// Open a screen over everything, with a blocker behind its panels.
    ///
    /// Nothing is hidden by default. With `hideUnder`, the screens shown at the time are hidden
    /// and shown again when this one closes.
    /// </summary>
    public static UiScreen OpenModal(string id, int sortingOrder, bool hideUnder = false)
    {
        UiHost host = UiHost.Current;
        if (host == null || !host.HasScreen(id))
            return null;

        // Captured before opening, so the new screen is not among those it hides.
        List<UiScreen> under = hideUnder ? UiScreen.Shown() : null;

        UiScreen screen = host.OpenScreen(id, null, sortingOrder);
        if (screen != null)
        {
            Block(screen);

            if (under != null && under.Count > 0)
            {
                foreach (UiScreen u in under) u.SetHidden(true);

                // Restores only its own list and ignores the shared Hidden list, so this path and
                // TryOpen's do not restore each other's screens.
                screen.Closed += () =>
                {
                    foreach (UiScreen u in under)
                        if (u != null) u.SetHidden(false);
                };
            }
        }
        return screen;
    }

    /// <summary>
    /// The screen chose its answer, or was cancelled, and leaves.
    ///
    /// The screen is closed and what it hid restored first; then `chosen` or `cancelled` fires.
    /// </summary>
    public static void Finish(string id, bool chose, object value = null)
    {
        Entry e;
        if (!Entries.TryGetValue(id, out e) || e.Done) return;

        // Marked done and removed before Close, so the Closed handler that Close raises sees Done
        // and only restores.
        e.Done = true;
        Entries.Remove(id);
        if (e.Screen != null) e.Screen.Close();
        if (id == "unlocks") ProfileService.MarkUnlocksSeen();
        if (id == "encyclopedia") UiGame.ForgetCensus();
        // Restore runs before the continuations, so a callback that opens another screen sees the
        // restored state and may hide it again.
        Restore();

        if (chose) { if (e.Chosen != null) e.Chosen(value); }
        else { if (e.Cancelled != null) e.Cancelled(); }
    }

    /// <summary>
    /// The screen was closed. If it was closed by something other than Finish, that counts as
    /// a cancellation.
    /// </summary>
    private static void Closed(Entry e)
    {
        // Already finished: only a restore is needed, and Restore still waits while another entry
        // is hiding.
        if (e.Done) { Restore(); return; }
        Finish(e.Id, false, null);
    }

    private static void Restore()
    {
        // Any entry that still hides keeps everything hidden; the last one to close shows them
        // all.
        if (Busy) return;
        foreach (UiScreen s in Hidden)
            if (s != null) s.SetHidden(false);
        Hidden.Clear();
    }

    /// <summary>
    /// An invisible full-canvas blocker behind the screen's panels and in front of what it
    /// covers, so pointers do not reach what lies beneath.
    /// </summary>
    private static void Block(UiScreen screen)
    {
        GameObject go = new GameObject("Blocker", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.layer = LayerMask.NameToLayer("UI");
        go.transform.SetParent(screen.transform, false);
        // First sibling puts the blocker behind the screen's own panels while still covering what
        // is under the screen.
        go.transform.SetAsFirstSibling();

        RectTransform r = (RectTransform)go.transform;
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;

        Image img = go.GetComponent<Image>();
        // Fully transparent but still a raycast target, so it catches pointers without being seen.
        img.color = new Color(0, 0, 0, 0);
        CodeUIBuilder.AddHoverBlocker(img);
    }

    //================================================================
    // Runner
    //================================================================

    /// <summary>
    /// A persistent object that owns the coroutines started here.
    /// </summary>
    private sealed class Runner : MonoBehaviour
    {
        private static Runner instance;

        public static Runner Get()
        {
            // One runner for the process; it survives scene loads so a load started in one scene
            // still finishes.
            if (instance != null) return instance;
            GameObject go = new GameObject("MetaScreens");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Runner>();
            return instance;
        }
    }
}
