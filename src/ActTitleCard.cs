using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// An act's title card and its subtitle.
//
// A card is black, the act's name centred, its line under it - with the map locked until it clears.
// The first visit of an act holds longer; later visits get a shorter card. A press skips to the fade-out.
public sealed class ActTitleCard : MonoBehaviour
{
    public const int SortingOrder = 2450; // the card covers the scene
    void OnDestroy()
    {
        // Cleared so the next Show builds a fresh card.
        if (instance == this) instance = null;
    }
    // Tune the card's pace here.
    const float FadeIn = 0.50f, FadeOut = 0.6f, FirstHold = 3.20f, RepeatHold = 1.60f;
    /// <summary>
    /// A press in the first 0.4 s does not skip.
    /// </summary>
    const float SkipAfter = 0.4f;
    static ActTitleCard instance;

    // The harness's delay check: while true the card HOLDS instead of running down on its own - it
    // goes away when something dismisses it. Harness bookkeeping, never a game setting.
    public static bool HarnessHold;
    static readonly Color TitleColor = new Color(0.97f, 0.95f, 0.88f, 1f);
    static readonly Color SubtitleColor = new Color(0.9254902f, 0.8862745f, 0.7686275f, 1f); // warm parchment

    Canvas canvas;
    CanvasGroup group;
    TextMeshProUGUI title;
    TextMeshProUGUI subtitle;
    bool up;
    float time;
    float hold;
    bool closing;
    Action onClosed;
    bool lockedMap;
    bool mapWasLocked;

    // Whether the card is up right now.
    public static bool IsUp => instance != null && instance.up;
    // Input may NOT reach the game while this is up.
    public static bool BlocksInput => IsUp;
    // The LIVE card's strings - read-only output for the harness to verify.
    public static string Title => IsUp ? instance.title.text : null;
    public static string Subtitle => IsUp ? instance.subtitle.text : null;
    // Read-only state for tools (passive only).
    public static float Alpha => instance != null ? instance.group.alpha : 0f;
    public static float HoldSeconds => instance != null ? instance.hold : 0f;
    /// <summary>
    /// Counts every Open, including a card that replaces one still up.
    /// </summary>
    public static int Shown { get; private set; } // how many cards have been opened

    // Puts an act's card up, and calls onClosed when it's down. Returns false - and calls onClosed at
    // once - when the act has no title to show.
    public static bool Show(int act, Action onClosed)
    {
        Story.Act info = Story.ActInfo(act);
        if (info == null || string.IsNullOrEmpty(info.title))
        {
            // Called synchronously, before Show returns.
            if (onClosed != null) onClosed(); // nothing to surface: not a card, not a hold
            return false;
        }

        if (instance == null)
        {
            GameObject go = new GameObject(nameof(ActTitleCard));
            // Kept across scene loads, and reused by later Show calls.
            DontDestroyOnLoad(go); // outlives the scene reloads either side
            instance = go.AddComponent<ActTitleCard>();
            instance.Build();
        }
        instance.Open(act, info, onClosed);
        return true;
    }

    void Build()
    {
        canvas = CodeUIBuilder.CreateCanvas(transform, "ActTitleCanvas", SortingOrder);
        CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
        if (HandheldUi.Active) HandheldUi.ScaleCanvas(scaler);
        RectTransform page = CodeUIBuilder.CreateRect(canvas.transform, "Card");
        CodeUIBuilder.Stretch(page);
        group = page.gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        group.blocksRaycasts = false; // nothing to block until a card opens

        // The rectangle outgrows the canvas on every side on purpose: the card's whole job is
        // hiding the level under it.
        Graphic black = CodeUIBuilder.CreatePanel(page, "Black", Color.black, true, true);
        // Reaches 200 units past each canvas edge.
        black.rectTransform.offsetMin = new Vector2(-200f, -200f);
        black.rectTransform.offsetMax = new Vector2(200f, 200f);
        title = CodeUIBuilder.CreateText(page, "Title", string.Empty, 132f, TitleColor,
                                         TextAlignmentOptions.Center);
        title.characterSpacing = 18f;
        // Name just above centre, the subtitle beneath it.
        CodeUIBuilder.Place(title.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, 0f),
                            new Vector2(0f, 10f), new Vector2(1700f, 170f));

        subtitle = CodeUIBuilder.CreateText(page, "Subtitle", string.Empty, 46f, SubtitleColor,
                                            TextAlignmentOptions.Top);
        subtitle.fontStyle = FontStyles.Italic;
        subtitle.characterSpacing = 2f;
        subtitle.enableWordWrapping = true;
        TMP_FontAsset serif = NarratorStrip.Font;
        if (serif != null) subtitle.font = serif;
        CodeUIBuilder.Place(subtitle.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, 1f),
                            new Vector2(0f, -20f), new Vector2(1500f, 140f));
    }
    void Open(int act, Story.Act info, Action closed)
    {
        // Taken out of the slot before invoking, so a callback that calls Show does not find
        // itself pending again.
        Action pending = onClosed;
        onClosed = null;
        pending?.Invoke(); // a card replaced mid-way still reports closed, before the new one takes the slot

        // The per-act seen count is kept in the profile.
        string key = "title.act" + act;
        // Read before marking, so the first visit sees 0.
        int seen = ProfileService.StorySeenCount(key);
        ProfileService.MarkStorySeen(key);

        title.text = info.title;
        subtitle.text = PickSubtitle(info, seen);
        // The first entry gets the long card; every later one a short one.
        hold = seen == 0 ? FirstHold : RepeatHold;
        onClosed = closed;
        time = 0f;
        closing = false;
        up = true;
        Shown++;
        group.alpha = 0f;
        group.blocksRaycasts = true; // swallow clicks while it's up

        // The map's own lock state is saved so Close restores it, rather than always unlocking.
        Map.MapPlayerTracker map = Map.MapPlayerTracker.Instance;
        bool alreadyLocked = lockedMap;
        lockedMap = map != null;
        if (lockedMap)
        {
            if (!alreadyLocked) mapWasLocked = map.Locked;
            map.Locked = true;
        }
    }

    // The act's lines - its main line first, then the alternates - one per visit, in turn.
    static string PickSubtitle(Story.Act info, int seen)
    {
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(info.subtitle)) lines.Add(info.subtitle);
        if (info.alternates != null)
            lines.AddRange(info.alternates.FindAll(s => !string.IsNullOrEmpty(s)));
        if (lines.Count == 0) return string.Empty;
        return lines[seen % lines.Count];
    }
    void Update()
    {
        if (!up) return;

        // HarnessHold freezes the clock only before closing. Once a close starts, the fade-out
        // always runs.
        float delta = HarnessHold && !closing ? 0f : Time.unscaledDeltaTime;
        time += delta;
        if (!closing && time >= SkipAfter && Pressed()) // a press skips straight to the fade-out
        {
            closing = true;
            // Jumps to the end of the hold. Max keeps time from going backwards.
            time = Mathf.Max(time, FadeIn + hold);
        }
        if (!closing && time >= FadeIn + hold) closing = true; // the hold ran out

        // With a first hold: fade in from 0 to 0.5 s, full until 3.7 s, fade out until 4.3 s.
        float alpha = time < FadeIn ? time / FadeIn
                    : time < FadeIn + hold ? 1f
                    : 1f - Mathf.Clamp01((time - FadeIn - hold) / FadeOut);
        group.alpha = Mathf.Clamp01(alpha);

        if (closing && time >= FadeIn + hold + FadeOut) Close();
    }

    void Close()
    {
        up = false;
        group.alpha = 0f;
        group.blocksRaycasts = false;

        Map.MapPlayerTracker map = Map.MapPlayerTracker.Instance;
        if (lockedMap && map != null) map.Locked = mapWasLocked;
        lockedMap = false;

        // Cleared before invoking, so a callback that opens a new card does not have Open call it
        // a second time.
        Action closed = onClosed;
        onClosed = null;
        closed?.Invoke();
    }

    static bool Pressed()
    {
        // Either mouse button, or the Confirm or Cancel action, counts as a press.
        if (CursorModeService.GetMouseButtonDown(0) || CursorModeService.GetMouseButtonDown(1)) return true;
        KeyBindingManager keys = KeyBindingManager.Instance;
        if (keys == null) return false;
        using (KeyBindingManager.ReadAsModal(true))
        {
            return keys.IsPressed(KeyBindingManager.GameAction.Confirm) || keys.IsPressed(KeyBindingManager.GameAction.Cancel);
        }
    }
}
