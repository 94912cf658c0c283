using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Speech for battle: a bubble in the HUD layer over the speaker, a tail pointing down toward them, body
/// text typed out with <see cref="VoiceBlips"/>, and the voice's name above the words when it has one.
///
/// Two entries. <see cref="Say"/> is a line that holds the battle until the player presses a button; once
/// typed, a bobbing caret shows it is waiting. Headless, the line goes to the headless HUD instead.
/// <see cref="Bark"/> is the passive one: a short line that plays itself out over the speaker, with no
/// caret and no wait, and fades once its time is up. Each bark is appended to the battle log
/// (<see cref="Log"/>) when it starts.
/// </summary>
public class BattleDialogue : MonoBehaviour
{
    /// <summary>
    /// Only sizes a bark's returned lifetime; actual typing speed comes from DialogueTyper, so the
    /// estimate can drift from what is shown.
    /// </summary>
    private const float CharsPerSecond = 45f;       // used to estimate how long a bark takes to type.

    // Times in these are UNSCALED, so they run the same whatever the battle's time scale.
    private const float AcceptInputDelay = 0.15f;   // the button that ended a line can't also hit the next one.
    private const float BatchHold = 0.3f;           // headless: how long a line holds before it closes.
    private const float BarkBaseSeconds = 1.5f;     // a bark's read time: this, plus
    private const float BarkSecondsPerChar = 0.05f; // that per character...
    private const float BarkMinSeconds = 2f;        // ...clamped to this range.
    private const float BarkMaxSeconds = 6f;
    private const float BarkFadeSeconds = 0.25f;

    // Body text is 28px - the tips' size, nearby and legible.
    private const float BodyFontSize = 28f;
    private const float NameFontSize = 22f;
    private const float MaxBodyWidth = 520f;        // a longer line wraps.
    private const float MinPanelWidth = 140f;       // so a two-letter line isn't a sliver under the tail.
    private const float Padding = 16f;
    private const float NameGap = 6f;               // between the name label and the words under it.

    // Width of the panel's border edges.
    private const float BorderWidth = 3f;

    private const float Gap = 6f;                   // tail to its speaker.
    private const float ScreenMargin = 16f;

    // How far above the turn pointer the panel stays, and how far to either side of the speaker a pointer
    // widget still counts as in the way.
    private const float PointerGap = 4f;
    private const float PointerReach = 40f;

    // Tail and caret are pixel art, each texel drawn PixelScale design pixels wide.
    private const int PixelScale = 3;
    private const int TailTexWidth = 9;
    private const int TailTexHeight = 6;
    private const int MarkerTexWidth = 5;
    private const int MarkerTexHeight = 3;

    // The caret bobs by this many panel units, at this speed.
    private const float MarkerBob = 3f;
    private const float MarkerBobSpeed = 6f;

    public BattleDialogue() { }

    // When set, overrides the gate - so a test can run the real mouse/keys flow headlessly. Normally the
    // gate is just whether this build is batch mode.
    public static bool? ForceGate;
    public static bool WaitsForPress => ForceGate ?? !Application.isBatchMode;

    public static BattleDialogue Instance { get; private set; }
    public static bool IsOpen => Instance != null && Instance.open;

    // One frame of grace past the close: the press that closed the line is still reported this frame, so
    // input consumers reading it now must not act on it too.
    public static bool BlocksInput => Instance != null && (Instance.open || Instance.closedOnFrame == Time.frameCount);

    private Bubble modal;               // the one line that waits on the player; built on first use.
    private bool open;
    private int ticket;
    private float autoClose;
    private float acceptInputAt;

    private static Bubble Modal => IsOpen ? Instance.modal : null;
    public static BattleUnit Speaker => Modal?.Unit;
    public static string SpeakerName => Modal?.SpeakerName;
    public static string Line => Modal?.Line;
    public static bool IsTyping => Modal != null && Modal.Typing;
    public static bool IsVisible => Modal != null && Modal.Visible;
    public static bool TailShown => Modal != null && Modal.TailShown;
    public static bool MarkerShown => Modal != null && Modal.MarkerShown;
    public static RectTransform PanelRect => Instance?.modal?.Panel;
    public static RectTransform TailRect => Instance?.modal?.Tail;

    // How far up the turn pointer pushes the open line's panel (virtual design pixels), or 0.
    public static float PointerLift => Modal?.PointerLift ?? 0f;
    public static int LinesShown { get; private set; }

    private readonly List<Bubble> barks = new List<Bubble>();
    public static int BarksShown { get; private set; }
    public static IEnumerable<Bubble> Barks { get { if (Instance == null) yield break; foreach (var b in Instance.barks) if (b.Showing) yield return b; } }
    public static int PendingBarks { get { int n = 0; if (Instance != null) foreach (var b in Instance.barks) if (b.Pending) n++; return n; } }

    // One line's cast: a panel with the pixel border, the label and the words, and a tail anchored under it.
    public sealed class Bubble
    {
        private readonly BattleDialogue owner;
        private readonly RectTransform marker;
        private readonly CanvasGroup group;
        private readonly TextMeshProUGUI nameText;
        private readonly TextMeshProUGUI bodyText;
        private DialogueTyper typer;
        private float revealed;
        private Vector2 panelSize;

        public RectTransform Root { get; }
        public RectTransform Panel { get; }
        public RectTransform Tail { get; }
        public bool IsBark { get; }
        public BattleUnit Unit { get; private set; }
        public string SpeakerName { get; private set; }
        public string Line { get; private set; }
        public bool Showing { get; private set; }
        public bool Pending { get; private set; }   // queued, its enter delay not yet spent.
        public bool Typing { get; private set; }
        public float TypedFor { get; set; }
        public float Delay { get; set; }
        public float Duration { get; private set; }
        public float PointerLift { get; private set; }

        public float Alpha => group.alpha;
        public bool Visible => Showing && Root.gameObject.activeSelf && group.alpha > 0.5f;
        public bool TailShown => Showing && Tail.gameObject.activeSelf;
        public bool MarkerShown => Showing && marker.gameObject.activeSelf;

        public Bubble(BattleDialogue owner, string objectName, bool passive)
        {
            this.owner = owner;
            IsBark = passive;

            var colors = MasterSettings.Instance?.colorSettings;
            Color fill = Pick(colors?.bottomMenuColor, new Color(0.05f, 0.05f, 0.08f, 1f));
            // Opacity forced to 1 after the pick; Pick only rejects a near-zero alpha.
            fill.a = 1f;                    // the menu colour may be translucent; the panel isn't.
            var label = TutorialTipPopup.HighlightColor(); // yellow, as in every other tip.

            // Lives under the combat numbers' HUD container, positioned over the speaker in Place(), and
            // stays inactive until shown.
            Root = CodeUIBuilder.CreateRect(CombatNumberManager.Instance.Container, objectName);
            Root.pivot = new Vector2(0.5f, 0f);
            Root.sizeDelta = Vector2.zero;
            group = Root.gameObject.AddComponent<CanvasGroup>();
            // The bubble never takes clicks, so a press through it still reaches the battle and
            // Pressed().
            group.blocksRaycasts = false;
            group.interactable = false;

            Panel = CodeUIBuilder.CreatePanel(Root, "Panel", fill, false, false).rectTransform;
            Panel.anchorMin = Panel.anchorMax = new Vector2(0.5f, 0f);
            Panel.pivot = new Vector2(0.5f, 0f);

            // A pixel border drawn as four flat stretched edges, one along each side.
            AddEdge("RimTop", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(.5f, 1f), new Vector2(0f, BorderWidth));
            AddEdge("RimBottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(.5f, 0f), new Vector2(0f, BorderWidth));
            AddEdge("RimLeft", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, .5f), new Vector2(BorderWidth, 0f));
            AddEdge("RimRight", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, .5f), new Vector2(BorderWidth, 0f));

            nameText = CodeUIBuilder.CreateText(Panel, "Name", string.Empty, NameFontSize, label,
                TextAlignmentOptions.TopLeft);
            nameText.textWrappingMode = TextWrappingModes.NoWrap;
            nameText.overflowMode = TextOverflowModes.Overflow;

            bodyText = CodeUIBuilder.CreateText(Panel, "Body", string.Empty, BodyFontSize, BodyColor,
                TextAlignmentOptions.TopLeft);
            bodyText.richText = true;       // dialogue lines carry their own colour tags.
            bodyText.textWrappingMode = TextWrappingModes.Normal;
            bodyText.overflowMode = TextOverflowModes.Overflow;

            // The tail is the panel's colour with the rim's outline, open at the top where it meets the
            // panel, centred under it.
            var tail = CodeUIBuilder.CreatePanel(Root, "Tail", Color.white, false, false);
            tail.sprite = BuildTriangle(TailTexWidth, TailTexHeight, fill, RimColor, outlineTop: false);
            Tail = tail.rectTransform;
            Tail.anchorMin = Tail.anchorMax = new Vector2(0.5f, 0f);
            Tail.pivot = new Vector2(0.5f, 0f);
            Tail.sizeDelta = new Vector2(TailTexWidth * PixelScale, TailTexHeight * PixelScale);

            // "Keep reading" caret in the label colour, bobbing in the panel's bottom-right corner.
            var mark = CodeUIBuilder.CreatePanel(Panel, "More", Color.white, false, false);
            mark.sprite = BuildTriangle(MarkerTexWidth, MarkerTexHeight, label, label, outlineTop: true);
            marker = mark.rectTransform;
            marker.anchorMin = marker.anchorMax = new Vector2(1f, 0f);
            marker.pivot = new Vector2(1f, 0f);
            marker.sizeDelta = new Vector2(MarkerTexWidth * PixelScale, MarkerTexHeight * PixelScale);
            marker.gameObject.SetActive(false);

            Root.gameObject.SetActive(false);
        }

        public void Queue(BattleUnit unit, string name, string text, float duration, float delay)
        {
            Unit = unit;
            SpeakerName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            // Raw text is kept until Show, where DialogueText.Apply sets it into the body and
            // returns the line stored.
            Line = text.Trim();
            Duration = duration;
            Delay = delay;
            Pending = true;
            Showing = false;
            Root.gameObject.SetActive(false);
        }

        public void Show(BattleUnit unit, string name, string text)
        {
            Unit = unit;
            SpeakerName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();

            Line = DialogueText.Apply(bodyText, text.Trim());
            // Barks pass 0.5 and modal lines 1 to the typer.
            typer = new DialogueTyper(VoiceBlips.For(unit), IsBark ? 0.5f : 1f);

            Pending = false;
            Showing = true;
            Root.gameObject.SetActive(true);
            group.alpha = 1f;
            marker.gameObject.SetActive(false);
            nameText.text = SpeakerName ?? string.Empty;
            nameText.gameObject.SetActive(SpeakerName != null);
            bodyText.maxVisibleCharacters = 0;
            Layout();
            // Forced after Layout so the typer sees the mesh and character count of the new line
            // on its first step.
            bodyText.ForceMeshUpdate(true);
            revealed = 0f;
            TypedFor = 0f;
            PointerLift = 0f;
            Typing = true;
        }

        public void Hide()
        {
            Showing = false;
            Pending = false;
            Unit = null;
            Root.gameObject.SetActive(false);
        }

        public void SetAlpha(float alpha)
        {
            group.alpha = alpha;
        }

        public void Type(float dt)
        {
            // A missing typer counts as done, so the line is shown whole rather than stuck typing.
            if (typer == null || typer.Advance(bodyText, dt)) FinishTyping();
        }

        public void FinishTyping()
        {
            Typing = false;
            // Stored as float, so int.MaxValue only marks the line as fully revealed.
            revealed = int.MaxValue;
            typer?.Finish(bodyText);
            bodyText.maxVisibleCharacters = int.MaxValue;
        }

        // The panel's own size, from the words in it: the body measured (so the box hugs short lines),
        // capped at MaxBodyWidth (a longer line wraps), with the name label above it.
        private void Layout()
        {
            // Panel width = body width (capped at MaxBodyWidth), then height at that width.
            float bodyWidth = Mathf.Min(Mathf.Ceil(bodyText.GetPreferredValues(Line, MaxBodyWidth, 0f).x),
                MaxBodyWidth);
            float bodyHeight = Mathf.Ceil(bodyText.GetPreferredValues(Line, bodyWidth, 0f).y);

            float nameWidth = 0f, nameHeight = 0f;
            if (SpeakerName != null)
            {
                var n = nameText.GetPreferredValues(SpeakerName);
                nameWidth = Mathf.Ceil(n.x);
                nameHeight = Mathf.Ceil(n.y);
            }

            // The floor is taken off the inner width, so with 16 of padding a short line still
            // gives a 140-wide panel.
            float width = Mathf.Max(bodyWidth, nameWidth, MinPanelWidth - Padding * 2f);
            float namesBand = SpeakerName != null ? nameHeight + NameGap : 0f;
            // Example: a name 26 high, 6 gap, body 34 high gives 16 + 32 + 34 + 16 = 98 tall.
            panelSize = new Vector2(width + Padding * 2f, Padding + namesBand + bodyHeight + Padding);
            Panel.sizeDelta = panelSize;

            // Two separate text rows, not two paragraphs in one TextMeshPro: the label never resizes the box
            // out from under its speaker's words.
            CodeUIBuilder.Place(nameText.rectTransform,
                new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(Padding, -Padding), new Vector2(width, nameHeight));
            CodeUIBuilder.Place(bodyText.rectTransform,
                new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(Padding, -Padding - namesBand), new Vector2(width, bodyHeight));
        }

        // Sits above the speaker's overhead HUD anchor, and above the turn pointer too when one is in the
        // way. Re-run every frame, since the speaker and the camera both move.
        public void Place(bool showMarker)
        {
            Transform anchor = BattleStage.HudAnchor(Unit, BattleAnchor.Overhead);
            Camera cam = BattleStage.HudCamera;
            // Without an anchor or camera the bubble keeps its last position for this frame.
            if (anchor == null || cam == null) return;

            Vector3 world = anchor.position;
            world.z += CombatNumberManager.Instance != null ? CombatNumberManager.Instance.ZOffset : 0f;
            Root.position = world;

            // How many screen pixels one world unit up from the anchor covers.
            Vector3 screen = cam.WorldToScreenPoint(world);
            // Measured from the camera each frame, so the bubble keeps a fixed on-screen size
            // under perspective or orthographic cameras and zoom.
            float screenPerWorld = Mathf.Abs(cam.WorldToScreenPoint(world + cam.transform.up).y - screen.y);
            // Guards against dividing by zero in screenScale and in the design-pixel maths below.
            if (screenPerWorld < 0.0001f || Screen.height <= 0) return;

            // The bubble's size is fixed in design pixels of a 1080-high screen (larger on handhelds),
            // independent of the camera's projection.
            float scale = Screen.height / 1080f * (HandheldUi.Active ? 1.25f : 1f);
            float screenScale = scale / screenPerWorld;
            Vector3 parentScale = Root.parent != null ? Root.parent.lossyScale : Vector3.one;
            // Divided by the parent's scale so the bubble's own world scale comes out to
            // screenScale whatever scale the HUD container carries.
            if (parentScale.y > 1e-6f) Root.localScale = Vector3.one * (screenScale / parentScale.y);

            float x = screen.x / scale;
            float y = screen.y / scale;
            float screenWidth = Screen.width / scale;
            float screenHeight = Screen.height / scale;

            // Clamp by the panel's half width (not its center) so the whole panel stays on screen.
            float half = panelSize.x * 0.5f;
            float shiftX = 0f;
            if (x - half < ScreenMargin) shiftX = ScreenMargin - (x - half);
            else if (x + half > screenWidth - ScreenMargin) shiftX = screenWidth - ScreenMargin - (x + half);

            // The turn pointer floats above the speaker in the same layer; when it is in the panel's way,
            // the panel and its tail rise above it.
            float pointer = owner.PointerTop(cam, scale, x, y);
            // Kept as a running maximum for this showing, so the panel never drops back down and
            // jitters while the pointer bobs; Show resets it to 0.
            if (pointer > 0f) PointerLift = Mathf.Max(PointerLift, pointer + PointerGap - y);

            float tailHeight = TailTexHeight * PixelScale;
            float lift = PointerLift;

            // The panel sits on top of the tail, overlapping its border; if that runs off the top of the
            // screen, the panel is pushed back down by the overflow.
            float tailY = Gap + lift;
            // Minus BorderWidth so the panel's bottom rim overlaps the tail's open top, hiding the
            // seam.
            float panelRise = tailY + tailHeight - BorderWidth;
            // Example: a 1080-high design screen, a speaker at y 900 and a 100-high panel rising
            // 21 gives 900 + 21 + 100 - 1064 = 57 of overflow, so the panel drops 57 and the tail
            // is hidden.
            float overflow = Mathf.Max(0f, y + panelRise + panelSize.y - (screenHeight - ScreenMargin));
            Panel.anchoredPosition = new Vector2(shiftX, panelRise - overflow);
            Tail.anchoredPosition = new Vector2(0f, tailY);

            // The tail only shows while the panel isn't pushed down and is shifted little enough that the
            // tail still lies under it.
            bool showTail = overflow <= 0f && Mathf.Abs(shiftX) <= half - BorderWidth - TailTexWidth * PixelScale * 0.5f;
            if (Tail.gameObject.activeSelf != showTail) Tail.gameObject.SetActive(showTail);
            if (marker.gameObject.activeSelf != showMarker) marker.gameObject.SetActive(showMarker);
            if (showMarker)
            {
                float bob = (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * MarkerBobSpeed)) * MarkerBob;
                // Sits inside the bottom-right corner clear of the border; the bob runs 0 to
                // MarkerBob up from there.
                marker.anchoredPosition = new Vector2(-8f, 5.6f + bob);
            }
        }

        // One border edge: a panel in the rim colour, anchored/pivoted/sized along one side of the panel.
        private void AddEdge(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size)
        {
            var rim = CodeUIBuilder.CreatePanel(Panel, name, RimColor, false, false).rectTransform;
            rim.anchorMin = anchorMin;
            rim.anchorMax = anchorMax;
            rim.pivot = pivot;
            rim.anchoredPosition = Vector2.zero;
            rim.sizeDelta = size;
        }
    }

    private static readonly Color BodyColor = new Color(0.95f, 0.95f, 0.92f, 1f);     // off-white, for contrast.
    private static readonly Color RimColor = new Color(0.92f, 0.92f, 0.92f, 1f);      // light border.

    private static readonly Regex Tags = new Regex("<[^>]*>");

    private readonly List<Graphic> pointerGraphics = new List<Graphic>();
    private int closedOnFrame = -1, coveredOnFrame = -1;
    private void Awake() { Instance = this; }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        open = false;
        if (modal != null && modal.Root != null) Destroy(modal.Root.gameObject);
        foreach (var b in barks) if (b.Root != null) Destroy(b.Root.gameObject);
        barks.Clear();
    }

    // ****** LOG ******

    // Appends a spoken line to the battle log, for units the log records.
    public static void Log(BattleUnit unit, string name, string text)
    {
        // Skipped for blank text and units the log does not record, so the log only ever holds
        // spoken words.
        if (unit == null || string.IsNullOrWhiteSpace(text) || !BattleLog.Records(unit)) return;

        // The voice's own name when it differs from the unit's, otherwise the unit's name header.
        string speaker = string.IsNullOrWhiteSpace(name) || name == unit.UnitName
            ? BattleLog.Name(unit)
            : BattleLog.Quote(name.Trim());

        // Replacing with an empty string removes every tag; a line that is all tags leaves an
        // empty body in quotes.
        string body = Tags.Replace(text, string.Empty).Trim();  // colour tags are aesthetic; the words are the record.
        BattleLog.Add(BattleLog.Kind.Info, speaker + ": \"" + BattleLog.Quote(body) + "\"");
    }

    // ****** SAY ******

    // A line the unit speaks, held until the player presses something (or until autoCloseSeconds pass,
    // when given). One at a time: a second line waits for the first to close.
    public static IEnumerator Say(BattleUnit speaker, string name, string text, float autoCloseSeconds = 0f)
    {
        // With no live battle view, the headless HUD takes the line instead.
        var headless = BattleView.Instance == null ? HeadlessBattleHud.Instance : null;
        if (headless != null)
        {
            // No panel, and nothing that waits on the player's key: a batch pass has no player.
            if (string.IsNullOrWhiteSpace(text)) yield break;
            if (headless.LineOpen)
                yield return new WaitUntil(() => headless == null || !headless.LineOpen);
            // The anchor is checked after the wait, since the speaker may have lost it while
            // queued.
            if (headless == null || BattleStage.HudAnchor(speaker, BattleAnchor.Overhead) == null) yield break;
            int line = headless.OpenLine();
            // Hold until the headless HUD is done with this line.
            yield return new WaitUntil(() => headless == null || !headless.LineOpen || headless.LineTicket != line);
            yield break;
        }
        var self = Instance;
        if (self == null || string.IsNullOrWhiteSpace(text) || CombatNumberManager.Instance == null) yield break;

        // Another Say holds the line; waiting here keeps lines in call order, one at a time.
        if (self != null && self.open) yield return new WaitUntil(() => self == null || !self.open);
        if (self == null || BattleStage.HudAnchor(speaker, BattleAnchor.Overhead) == null) yield break;

        int mine = self.Open(speaker, name, text, autoCloseSeconds);
        // Returns at once if the line already closed during Open.
        if (self != null && self.open && self.ticket == mine) yield return new WaitUntil(
            () => self == null || !self.open || self.ticket != mine);
    }

    private int Open(BattleUnit speaker, string name, string text, float autoCloseSeconds)
    {
        if (modal == null) modal = new Bubble(this, "BattleDialogue", false);

        // Explicit speech takes the speaker's head; their passive bark steps aside for it.
        foreach (var b in barks) if (b.Showing && b.Unit == speaker) b.Hide();

        autoClose = Mathf.Max(0f, autoCloseSeconds);
        open = true;
        // The ticket tells each waiting Say its own line from a later one, so a waiter never holds
        // past its line closing.
        ticket++;
        LinesShown++;
        // Unscaled, so a slowed or paused battle doesn't stretch the guard against a press carried
        // over.
        acceptInputAt = Time.unscaledTime + AcceptInputDelay;

        modal.Show(speaker, name, text);
        modal.Root.SetAsLastSibling();
        // Nobody presses in batch mode, so the text is shown whole at once.
        if (!WaitsForPress) modal.FinishTyping();
        modal.Place(Marker(modal));
        return ticket;
    }

    private void Close()
    {
        if (!open) return;
        open = false;
        closedOnFrame = Time.frameCount;
        modal?.Hide();
    }

    /// <summary>
    /// The caret shows only on a fully typed line that waits on a press with no timer.
    /// </summary>
    private bool Marker(Bubble bubble) => bubble == modal && !bubble.Typing && WaitsForPress && autoClose <= 0f;

    // ****** BARK ******

    // duration > 0 overrides the read time for THIS bark. Returns the seconds until this bark is fully
    // gone - the enter delay + typing + the display duration + the fade - so a caller can chain what comes
    // after it. A delayed bark waits, then appears.
    public static float Bark(BattleUnit speaker, string name, string text, float duration = 0f, float delay = 0f)
    {
        var self = Instance;
        if (self == null || string.IsNullOrWhiteSpace(text) || CombatNumberManager.Instance == null) return 0f;
        if (BattleStage.HudAnchor(speaker, BattleAnchor.Overhead) == null) return 0f;   // this unit has no overhead anchor to float over.

        string words = Tags.Replace(text, string.Empty).Trim();
        // Counted on the words with tags stripped, so colour markup doesn't lengthen the read
        // time; a 2-letter bark gets the 2s floor, a 200-letter one the 6s cap.
        if (duration <= 0f) duration = Mathf.Clamp(BarkBaseSeconds + BarkSecondsPerChar * words.Length, BarkMinSeconds, BarkMaxSeconds);
        delay = Mathf.Max(0f, delay);

        Bubble bark = null;
        // Reuses an idle bubble before making a new one, so the pool only grows to the most barks
        // alive at once.
        foreach (var b in self.barks) if (!b.Showing && !b.Pending) { bark = b; break; }
        if (bark == null)
        {
            bark = new Bubble(self, "BattleBark" + self.barks.Count, true);
            self.barks.Add(bark);
        }

        // Queued whatever the delay, so Begin always reads unit, name and line back off the
        // bubble.
        bark.Queue(speaker, name, text, duration, delay);
        if (delay <= 0f) self.Begin(bark);
        // Example: a 40-character line with no delay and a default duration of 1.5 + 0.05*40 =
        // 3.5s returns 40/45 + 3.5 + 0.25, about 4.64s.
        return delay + words.Length / CharsPerSecond + duration + BarkFadeSeconds;
    }

    // Starts a queued bark: logs it, shows it, and keeps an open modal line on top of it.
    private void Begin(Bubble bubble)
    {
        if (BattleStage.HudAnchor(bubble.Unit, BattleAnchor.Overhead) == null)
        {
            bubble.Hide();
            return;
        }

        // One bark per unit: a new one replaces the one already over that head.
        foreach (var b in barks)
            if (b != bubble && b.Showing && b.Unit == bubble.Unit) b.Hide();

        BarksShown++;
        // Logged when the bark actually starts, not when it is queued, so a delayed bark that is
        // dropped never reaches the log.
        Log(bubble.Unit, bubble.SpeakerName, bubble.Line);
        bubble.Show(bubble.Unit, bubble.SpeakerName, bubble.Line);
        // Barks are created later and would otherwise draw over the open line.
        if (modal != null && open) modal.Root.SetAsLastSibling();
        bubble.Place(false);
    }

    private void UpdateBarks(bool covered, float dt)
    {
        bool victory = BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing;
        foreach (var bark in barks)
        {
            if (!bark.Showing && !bark.Pending) continue;
            // Battle is over: the victory screen owns the screen.
            if (victory) { bark.Hide(); continue; }

            if (bark.Pending)
            {
                // Returns before the delay counts down, so a bark never lands while the pause
                // menu, a tip or the console is up.
                if (covered) continue;   // the delay waits out the cover - nothing should arrive under it.
                bark.Delay -= dt;
                // A due bark whose unit has the open modal line keeps waiting, so it can't appear
                // over the line; its Delay stays at or below 0 and it starts the frame the line
                // closes.
                if (bark.Delay <= 0f && (!open || modal.Unit != bark.Unit)) Begin(bark);
                continue;
            }

            if (BattleStage.HudAnchor(bark.Unit, BattleAnchor.Overhead) == null) { bark.Hide(); continue; }

            // Hidden while covered, and the time counts for neither typing nor display.
            if (covered) { bark.SetAlpha(0f); continue; }
            if (bark.Typing) bark.Type(dt);
            else bark.TypedFor += dt;

            // TypedFor only counts after typing ends, so the display time starts once the whole
            // line is out.
            float remaining = bark.Duration + BarkFadeSeconds - bark.TypedFor;
            if (remaining <= 0f) { bark.Hide(); continue; }

            // Full alpha until the last BarkFadeSeconds, then a linear fade to 0.
            bark.SetAlpha(Mathf.Clamp01(remaining / BarkFadeSeconds));
            bark.Place(false);
        }
    }

    private static bool Covered()
    {
        return BattlePauseMenu.IsUp || TutorialTips.IsShowing
            || (DebugConsole.Instance != null && DebugConsole.Instance.isOpen);
    }

    private void LateUpdate()
    {
        bool covered = Covered();

        float dt = Time.unscaledDeltaTime;
        if (barks.Count > 0) UpdateBarks(covered, dt);

        if (covered) coveredOnFrame = Time.frameCount;

        if (!open) return;

        // Closed when the speaker loses its anchor, so no line waits on a unit that is no longer
        // there.
        if (BattleStage.HudAnchor(modal.Unit, BattleAnchor.Overhead) == null)
        {
            Close();
            return;
        }

        // While the pause menu, a tip or the console is up, the line is hidden and frozen.
        modal.SetAlpha(covered ? 0f : 1f);
        // Returns before typing and input, so nothing advances and no press counts while covered.
        if (covered) return;

        // A press on the frame a cover came down belongs to that cover, not to this line.
        bool coverJustDown = Time.frameCount - coveredOnFrame <= 1;

        if (modal.Typing) modal.Type(dt);
        else modal.TypedFor += dt;

        if (!WaitsForPress)
        {
            // Headless lines close after BatchHold of display, or sooner when a shorter autoClose
            // was asked for; 0.3s caps any longer autoClose.
            if (modal.TypedFor >= (autoClose > 0f ? Mathf.Min(autoClose, BatchHold) : BatchHold)) Close();
        }
        else if (!coverJustDown && Time.unscaledTime >= acceptInputAt && Pressed())
        {
            if (modal.Typing) modal.FinishTyping();
            else
            {
                UiSounds.Confirm();
                Close();
            }
        }
        else if (!modal.Typing && autoClose > 0f && modal.TypedFor >= autoClose) Close();

        // Placed after input, since Close may have hidden the modal this frame.
        if (open) modal.Place(Marker(modal));
    }

    private static bool Pressed()
    {
        // Either mouse button, or the bound Confirm/Cancel keys.
        if (CursorModeService.GetMouseButtonDown(0) || CursorModeService.GetMouseButtonDown(1)) return true;
        var k = KeyBindingManager.Instance;
        return k != null && (k.IsPressed(KeyBindingManager.GameAction.Confirm)
            || k.IsPressed(KeyBindingManager.GameAction.Cancel));
    }

    // ****** GEOMETRY ******

    // The turn pointer's top edge in design pixels, read off its visible widgets, when it sits above the
    // speaker at `ay` and within PointerReach of `ax`; otherwise -1.
    private float PointerTop(Camera cam, float screenPerRef, float ax, float ay)
    {
        Transform pointer = BattleView.Instance != null ? BattleView.Instance.TurnPointer : null;

        if (pointer == null || !pointer.gameObject.activeInHierarchy) return -1f;
        // Filled into a reused list so the lookup doesn't allocate every frame.
        pointer.GetComponentsInChildren(false, pointerGraphics);
        var corners = new Vector3[4];
        float top = -1f, left = float.MaxValue, right = float.MinValue;
        foreach (var g in pointerGraphics)
        {
            if (!g.enabled || g.color.a <= 0.01f) continue;
            g.rectTransform.GetWorldCorners(corners);
            foreach (Vector3 w in corners)
            {
                // Divided by the design scale so the result compares with the speaker's
                // design-pixel x and y.
                Vector3 s = cam.WorldToScreenPoint(w) / screenPerRef;
                top = Mathf.Max(top, s.y);
                left = Mathf.Min(left, s.x);
                right = Mathf.Max(right, s.x);
            }
        }
        // A pointer whose top is below the speaker, or whose widgets sit more than PointerReach to
        // either side, is not in the way.
        if (top < ay || right < ax - PointerReach || left > ax + PointerReach) return -1f;
        return top;
    }

    // ****** HELPERS ******

    // A pixel triangle pointing down: its tip in the bottom row, widening to full width at the top. Cells
    // on the shape's edge take the outline colour; with outlineTop the top row counts as an edge too.
    private static Sprite BuildTriangle(int width, int height, Color fill, Color outline, bool outlineTop)
    {
        bool Inside(int x, int y)
        {
            if (x < 0 || x >= width || y < 0) return false;
            // Rows above the texture count as inside when the top is open, so the top row never
            // takes the outline there.
            if (y >= height) return !outlineTop;   // above the top row: open unless the top is outlined.
            // Row 0 is the tip; at width 9 and height 6 row 0 spans half-width 0.75, one centre
            // cell, and row 5 the full 9.
            float halfWidthHere = (y + 1f) / height * width / 2f;
            return Mathf.Abs(x + 0.5f - width / 2f) <= halfWidthHere;
        }

        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[width * height];
        Color32 f = fill, o = outline, clear = new Color32(0, 0, 0, 0);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = Inside(x, y) ? (!Inside(x - 1, y) || !Inside(x + 1, y) || !Inside(x, y - 1) || !Inside(x, y + 1) ? o : f) : clear;
        tex.SetPixels32(pixels);
        tex.Apply();
        // Pivot at the bottom centre matches the tail's RectTransform pivot, so the tip sits on
        // the anchor.
        return Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0f), 100f);
    }

    private static Color Pick(Color? value, Color fallback)
        => value.HasValue && value.Value.a > 0.001f ? value.Value : fallback;
}
