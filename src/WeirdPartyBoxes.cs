using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// The party's boxes along the bottom of the screen: the same nameplate, odometers
/// and RP bar as the normal battle panel, nothing else.
public sealed class WeirdPartyBoxes : MonoBehaviour
{
    public const float BoxWidth = 300f;
    public const float BoxHeight = 196f;
    const float Gap = 16f;
    const float Raise = 34f;        // how far a front-row box lifts
    const float LineHeight = 50f;
    const float FontSize = 44f;
    const float DigitWidth = 28f;
    const int MaxIcons = 5;
    const float HoverInset = 8f;

    static readonly Color ReadyColor = new Color(0.55f, 0.78f, 1f);
    static readonly Color ChargeColor = new Color(1f, 0.82f, 0.3f);
    static readonly Color WarnColor = new Color(1f, 0.3f, 0.25f);
    static readonly Color TurnColor = new Color(1f, 0.82f, 0.25f);
    static readonly Color HoverColor = new Color(1f, 1f, 1f, 0.20f);

    sealed class Box
    {
        public BattleUnit Unit;
        public RectTransform Rect;
        public Image Frame;
        public TextMeshProUGUI Name, HpLabel, PpLabel;
        public WeirdLookKit.Odometer Hp, Pp;
        public Image BarFill;
        public Image Hover;
        public Vector2 Base;
        public float ShownHp, ShownPp, Shake;
        public float Raise;                  // 0..1 toward the front row's lift
        public float ActingUntil;
        public bool Down;
        public readonly List<Image> Icons = new List<Image>();
    }

    readonly List<Box> boxes = new List<Box>();
    SpriteBattleStage stage;
    float nextIcons;

    public IEnumerable<BattleUnit> Members => boxes.Select(b => b.Unit);

    public RectTransform BoxRect(BattleUnit unit) => boxes.FirstOrDefault(b => b.Unit == unit)?.Rect;
    public bool HoverLit(BattleUnit unit) => boxes.FirstOrDefault(b => b.Unit == unit)?.Hover.enabled == true;

    public static WeirdPartyBoxes Create(RectTransform parent, IReadOnlyList<BattleUnit> party,
        SpriteBattleStage stage)
    {
        var root = CodeUIBuilder.CreateRect(parent, "Weird Party Boxes");
        root.anchorMin = root.anchorMax = new Vector2(0.5f, 0f);
        root.pivot = new Vector2(0.5f, 0f);
        // A 10px stub at the bottom centre; the boxes are laid out around it.
        root.anchoredPosition = new Vector2(0f, Gap);
        root.sizeDelta = new Vector2(10f, 10f);
        var view = root.gameObject.AddComponent<WeirdPartyBoxes>();
        view.stage = stage;

        // Total row width is every box plus one gap between each pair, so the row stays centred on
        // the stub. With three members that is 3*300 + 2*16 = 932.
        float width = party.Count * BoxWidth + Mathf.Max(0, party.Count - 1) * Gap;
        // Every box gets the same digit count, so one member with a 1000+ maximum widens every
        // odometer and the columns stay aligned across the row.
        int digits = party.Any(u => UiStatPoll.MaxHp(u) >= 1000f || UiStatPoll.MaxMp(u) >= 1000f)
            ? 4 : 3;
        for (int i = 0; i < party.Count; i++)
        {
            var box = view.Build(root, party[i], digits);
            // Box i sits at -width/2 + BoxWidth/2 + i*(BoxWidth+Gap). With three boxes the centres
            // are -316, 0 and 316.
            box.Base = new Vector2(-width / 2f + BoxWidth / 2f + i * (BoxWidth + Gap), 0f);
            box.Rect.anchoredPosition = box.Base;
            view.boxes.Add(box);
        }
        // These are static events, so the handlers must be removed in OnDestroy or a destroyed
        // view would still be called.
        BattleStage.UnitHit += view.OnHit;
        BattleStage.ActionBegan += view.OnAction;
        return view;
    }

    void OnDestroy()
    {
        BattleStage.UnitHit -= OnHit;
        BattleStage.ActionBegan -= OnAction;
    }

    void OnHit(BattleUnit unit, int damage, BattleController.HitType type, bool crit)
    {
        var box = boxes.FirstOrDefault(b => b.Unit == unit);
        // Only damage above zero starts the shake. Zero-damage hits and heals leave the box still.
        if (box != null && damage > 0) box.Shake = 0.32f;
    }

    void OnAction(BattleUnit unit)
    {
        var box = boxes.FirstOrDefault(b => b.Unit == unit);
        // The box keeps its turn highlight for 1.2 seconds after an action begins, even once the
        // controller has moved on to another unit.
        if (box != null) box.ActingUntil = Time.unscaledTime + 1.20f;
    }

    Box Build(RectTransform parent, BattleUnit unit, int digits)
    {
        var box = new Box { Unit = unit };
        box.Rect = WeirdLookKit.Window(parent, unit.UnitName, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            Vector2.zero, new Vector2(BoxWidth, BoxHeight));
        box.Frame = box.Rect.GetComponent<Image>();
        box.Frame.raycastTarget = true;   // the whole box catches the pointer
        box.Rect.gameObject.AddComponent<WeirdBoxPointer>().Unit = unit;

        box.Hover = CodeUIBuilder.CreatePanel(box.Rect, "Hover", HoverColor, true, false);
        box.Hover.rectTransform.offsetMin = new Vector2(HoverInset, HoverInset);
        box.Hover.rectTransform.offsetMax = new Vector2(-HoverInset, -HoverInset);
        // This must run after the panel is created. A hover panel drawn later would tint over the
        // name and counters.
        box.Hover.rectTransform.SetAsFirstSibling();   // behind everything the box carries
        box.Hover.enabled = false;

        box.Name = WeirdLookKit.Text(box.Rect, "Name", unit.UnitName, FontSize, TextAlignmentOptions.Center);
        Place(box.Name.rectTransform, new Vector2(0f, -10f), new Vector2(264f, 60f));
        box.Name.overflowMode = TextOverflowModes.Ellipsis;

        box.HpLabel = WeirdLookKit.Text(box.Rect, "HP", "HP", FontSize, TextAlignmentOptions.MidlineLeft);
        Place(box.HpLabel.rectTransform, new Vector2(-70f, -62f), new Vector2(100f, LineHeight));
        box.Hp = new WeirdLookKit.Odometer(box.Rect, digits, new Vector2(124f, -62f), DigitWidth,
            LineHeight, FontSize);
        box.PpLabel = WeirdLookKit.Text(box.Rect, "MP", "MP", FontSize, TextAlignmentOptions.MidlineLeft);
        Place(box.PpLabel.rectTransform, new Vector2(-70f, -110f), new Vector2(100f, LineHeight));
        box.Pp = new WeirdLookKit.Odometer(box.Rect, digits, new Vector2(124f, -110f), DigitWidth,
            LineHeight, FontSize);

        // The RP/CP bar, where the rest of the game puts it: across the bottom.
        var bar = CodeUIBuilder.CreatePanel(box.Rect, "Bar", new Color(0.18f, 0.18f, 0.24f, 1f), false, false);
        bar.rectTransform.anchorMin = bar.rectTransform.anchorMax = new Vector2(0.5f, 0f);
        bar.rectTransform.pivot = new Vector2(0.5f, 0f);
        bar.rectTransform.anchoredPosition = new Vector2(0f, 18f);
        bar.rectTransform.sizeDelta = new Vector2(248f, 10f);
        box.BarFill = CodeUIBuilder.CreatePanel(bar.rectTransform, "Fill", ReadyColor, true, false);
        box.BarFill.sprite = WeirdLookKit.WhiteSprite;
        box.BarFill.type = Image.Type.Filled;
        box.BarFill.fillMethod = Image.FillMethod.Horizontal;

        for (int i = 0; i < MaxIcons; i++)
        {
            var icon = CodeUIBuilder.CreatePanel(box.Rect, "Status " + i, Color.white, false, false);
            var rt = icon.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0f);
            rt.anchoredPosition = new Vector2(12f + i * 40f, 2f);
            rt.sizeDelta = new Vector2(36f, 36f);
            icon.preserveAspect = true;
            icon.enabled = false;
            box.Icons.Add(icon);
        }

        // The counters start at the current values, so the first frames don't roll up from zero.
        box.ShownHp = unit.CurrHP;
        box.ShownPp = unit.CurrMP;
        return box;
    }

    static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    /// The top centre of the unit's box in world space, lifted by the given amount
    /// in the box's scale. Null when the unit has no box.
    public Vector2? ScreenTop(BattleUnit unit, float above = 0f) => ScreenOnTop(unit, 0.5f, 0f, above);

    /// The top-right corner of the unit's box, moved left by the inset and lifted
    /// by the given amount, both in the box's scale.
    public Vector2? ScreenTopRight(BattleUnit unit, float inset, float above = 0f) =>
        ScreenOnTop(unit, 1f, -inset, above);

    Vector2? ScreenOnTop(BattleUnit unit, float along, float dx, float above)
    {
        var box = boxes.FirstOrDefault(b => b.Unit == unit);
        if (box == null) return null;
        // GetWorldCorners fills the corners in this order, so index 1 to 2 spans the top edge.
        var corners = new Vector3[4];   // bottom-left, top-left, top-right, bottom-right
        box.Rect.GetWorldCorners(corners);
        var scale = box.Rect.lossyScale;
        // The offset and lift are multiplied by lossyScale, so callers pass them in the box's
        // local units, not in world units.
        return new Vector2(Mathf.Lerp(corners[1].x, corners[2].x, along) + dx * scale.x,
            corners[1].y + above * scale.y);
    }

    void Update()
    {
        float dt = Time.unscaledDeltaTime;
        var controller = BattleController.Instance;
        // The readiness maximum is floored at 1 so the division below never uses zero. If no
        // settings are loaded it falls back to 100.
        float readinessMax = MasterSettings.Instance != null && MasterSettings.Instance.internalSettings != null
            ? Mathf.Max(1f, MasterSettings.Instance.internalSettings.readinessMax) : 100f;
        var warned = stage != null ? stage.WarnedRows : null;
        bool refreshIcons = Time.unscaledTime >= nextIcons;
        // Status icons are refreshed at most four times a second rather than every frame.
        if (refreshIcons) nextIcons = Time.unscaledTime + 0.25f;

        foreach (var box in boxes)
        {
            var unit = box.Unit;
            bool down = !unit.IsAlive();
            bool front = unit.Position != null && unit.Position.IsFrontRow();
            // The lift eases at 8 units per second, so a box reaches the front-row height in about
            // an eighth of a second. Downed units drop back even in the front row.
            box.Raise = Mathf.MoveTowards(box.Raise, front && !down ? 1f : 0f, dt * 8f);
            bool turn = !down && controller != null
                && (controller.currentUnit == unit && controller.isTakingTurn
                    || Time.unscaledTime < box.ActingUntil);

            // The position is rebuilt from Base every frame, so the shake and the lift never build
            // up drift.
            var pos = new Vector2(0f, box.Raise * Raise);
            if (box.Shake > 0f)
            {
                box.Shake -= dt;
                // The wobble amplitude is 10px scaled by the remaining fraction of the 0.32 s
                // shake, so it dies out as Shake reaches zero.
                pos.x += Mathf.Sin(box.Shake * 90f) * 10f * Mathf.Clamp01(box.Shake / 0.32f);
            }
            box.Rect.anchoredPosition = box.Base + pos;

            float maxHp = Mathf.Max(1f, UiStatPoll.MaxHp(unit));
            float maxPp = Mathf.Max(1f, UiStatPoll.MaxMp(unit));
            // The counter rolls at 60% of the maximum per second, with a floor of 30 HP/s. A full
            // drain therefore takes under two seconds, and small pools still move visibly.
            box.ShownHp = Mathf.MoveTowards(box.ShownHp, unit.CurrHP, dt * Mathf.Max(30f, maxHp * 0.6f));
            box.ShownPp = Mathf.MoveTowards(box.ShownPp, unit.CurrMP, dt * Mathf.Max(15f, maxPp * 0.6f));

            // Low health means at or under a quarter of the maximum. With 200 max HP, 50 HP
            // already counts as low.
            bool low = !down && unit.CurrHP <= maxHp * 0.25f;
            box.Hp.Set(box.ShownHp, down ? WeirdLookKit.DimColor : low ? WeirdLookKit.MortalColor : WeirdLookKit.TextColor);
            box.Pp.Set(box.ShownPp, down ? WeirdLookKit.DimColor : WeirdLookKit.TextColor);
            var smudge = down ? WeirdLookKit.DimColor : WeirdLookKit.TextColor;
            box.Name.color = box.HpLabel.color = box.PpLabel.color = smudge;

            // The frame sprite is swapped only when the down state changes, not every frame.
            if (down != box.Down)
            {
                box.Down = down;
                box.Frame.sprite = WeirdLookKit.WindowSprite(down);
            }

            bool warn = !down && warned != null && unit.Position != null
                        && warned.Contains(unit.Position.Row);
            float hold = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 10f);
            // A warned row takes priority over the turn highlight. Both pulse between white and
            // their colour with the same sine.
            box.Frame.color = warn ? Color.Lerp(Color.white, WarnColor, hold)
                : turn ? Color.Lerp(Color.white, TurnColor, hold) : Color.white;

            var entry = BattleView.Instance != null ? BattleView.Instance.GetLowerEntry(unit) : null;
            box.Hover.enabled = entry != null && entry.Hovered;

            if (down)
            {
                box.BarFill.fillAmount = 0f;
            }
            else if (unit.IsCharging && unit.PendingCharge != null)
            {
                float spoolTime = UiStatPoll.ChargeTime(unit.PendingCharge);
                box.BarFill.color = ChargeColor;
                // A charge time of zero or less shows a full bar instead of dividing by it.
                box.BarFill.fillAmount = spoolTime > 0f
                    ? Mathf.Clamp01(unit.Cp / spoolTime) : 1f;
            }
            else
            {
                box.BarFill.color = ReadyColor;
                box.BarFill.fillAmount = Mathf.Clamp01(unit.Rp / readinessMax);
            }

            if (refreshIcons) RefreshIcons(box);
        }
    }

    static void RefreshIcons(Box box)
    {
        int count = 0;
        var statuses = box.Unit.member?.GetAllActiveStatuses();
        // Downed units show no icons, whatever statuses they still hold.
        if (statuses != null && box.Unit.IsAlive())
        {
            foreach (var status in statuses)
            {
                if (count >= box.Icons.Count) break;
                var icon = status?.Header != null ? SigilIconLibrary.GetStatusIcon(status.Header.Id) : null;
                // Statuses without an icon are skipped without using up a slot, so the five slots
                // fill with drawable icons only.
                if (icon == null) continue;
                box.Icons[count].sprite = icon;
                box.Icons[count].enabled = true;
                count++;
            }
        }
        // Slots left over from an earlier refresh are hidden.
        for (int i = count; i < box.Icons.Count; i++) box.Icons[i].enabled = false;
    }
}

#if false // WeirdBoxPointer stands in WeirdBoxPointer.cs, the fuller copy; this one stays out of the build
/// Forwards the pointer entering, leaving, pressing and moving over one of the
/// party's boxes to the battle view's hover handling.
public sealed class WeirdBoxPointer : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler,
    UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerDownHandler,
    UnityEngine.EventSystems.IPointerMoveHandler
{
    public BattleUnit Unit;
    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData data) =>
        BattleView.Instance?.NotifyLowerEnter(Unit);
    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData data) =>
        BattleView.Instance?.NotifyLowerExit(Unit);
    /// <summary>
    /// A press is forwarded as a move, so touch input that never sends a hover still updates the
    /// hovered unit.
    /// </summary>
    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData data) =>
        BattleView.Instance?.NotifyLowerMove(Unit, data.position);
    public void OnPointerMove(UnityEngine.EventSystems.PointerEventData data) =>
        BattleView.Instance?.NotifyLowerMove(Unit, data.position);
}
#endif
