/*
 * Builds a vertical stack of keyword explanation boxes and keeps it beside an anchor rectangle
 * without overlapping registered neighbours, screen polylines or screen areas. Show fills pooled
 * boxes under a container that sits on the root canvas and is hidden through CanvasGroup alpha.
 * Each LateUpdate calls Place and reveals the stack only after the anchor size and neighbour
 * bounds have held still for SettleFrames frames and no SmoothScaler on the way up is still
 * popping or closing. Place works in anchor-local space scaled to the post-pop size, reuses the
 * previous result when a PlaceKey matches, and otherwise tries the sides in order, then a narrowed
 * width, then sliding down past neighbours, then the least-overlapping spot. Attach or
 * ForDisplayer must run before Show.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// Поясняющие плашки для ключевых слов — стек таких же окошек, как на
/// главной игровой доске: та же NES-рамка с панели, жёлтый заголовок и
/// обычный текст. Стоит у своего блока сбоку, не заходя на другой.
public class KeywordBoxStack : MonoBehaviour
{
    /// <summary>
    /// Used both as the margin between the anchor and the stack and as the spacing between boxes;
    /// NewBox turns that spacing negative for NES-framed boxes.
    /// </summary>
    const float Gap = 8f;
    /// Фон плашки всегда полностью плотный.
    const float MinBackgroundAlpha = 1f;
    /// <summary>
    /// All placement maths runs in this rectangle's local space, so every avoid rect, line, area
    /// and screen bound is converted into it.
    /// </summary>
    RectTransform anchor;
    TMP_Text style;
    TMP_FontAsset font;
    /// <summary>
    /// The order in which TryPlace, TryNarrowed, TrySlidPast and LeastInTheWay try positions;
    /// Attach guarantees it is not empty.
    /// </summary>
    Side[] sides;
    /// <summary>
    /// Zero or less means the stack takes the anchor's width, but never less than MinWidth.
    /// </summary>
    float width;
    float fontSize;
    /// <summary>
    /// Created lazily and parented to the root canvas rather than to the anchor, which is why Place
    /// copies the anchor's scale onto it and OnDestroy destroys it explicitly.
    /// </summary>
    RectTransform container;
    /// <summary>
    /// Once the container is active, alpha is the only thing that shows or hides the boxes.
    /// </summary>
    CanvasGroup group;
    /// <summary>
    /// Set only by ForDisplayer; when this object goes inactive, LateUpdate hides the stack.
    /// </summary>
    GameObject source;
    /// <summary>
    /// Cache filled by RootCanvas(); CollectLines and CollectAreas read it directly, so it must be
    /// refreshed earlier in the same Place call.
    /// </summary>
    RectTransform rootCanvas;
    /// <summary>
    /// A latch: it becomes true once the stack has settled and is cleared only by Show, Hide or a
    /// closing owner, so a later pop does not hide an already revealed stack.
    /// </summary>
    bool revealed;

    /// Поменять шрифт у уже созданного стека.
    public KeywordBoxStack WithFont(TMP_FontAsset fontAsset)
    {
        font = fontAsset;
        return this;
    }
    /// <summary>
    /// A live view of the same list that Show fills and Hide clears.
    /// </summary>
    public IReadOnlyList<KeywordGlossary.Keyword> Shown => shown;
    /// <summary>
    /// Requires alpha above 0.5, so a stack that is active but still waiting to settle or blocked
    /// counts as not showing.
    /// </summary>
    public bool IsShowing => container != null && container.gameObject.activeInHierarchy && shown.Count > 0
        && group != null && group.alpha > 0.5f;

    /// <summary>
    /// One-line diagnostic dump; it invokes every neighbour delegate through AvoidGeometry.
    /// </summary>
    public string DebugInfo
    {
        get
        {
            if (container == null) return "no container";
            Image bg = boxes.Count > 0 ? boxes[0].root.GetComponent<Image>() : null;
            Canvas cvs = container.GetComponent<Canvas>();
            CanvasGroup cg = container.GetComponentInParent<CanvasGroup>();
            return $"anchor {anchor.name} (parent {container.parent?.name}), "
                + $"bg {(bg != null ? bg.color.ToString() : "none")} "
                + $"sprite {(bg != null && bg.sprite != null ? bg.sprite.name : "none")}, "
                + $"sorting {(cvs != null ? cvs.sortingOrder.ToString() : "none")}, "
                + $"alpha {(cg != null ? cg.alpha.ToString("0.00") : "none")}, "
                + $"stable {stableFrames}, revealed {revealed}, blocked {blocked}, "
                + $"scale {anchor.lossyScale.x:0.#####}, size {anchor.rect.size}, "
                + $"avoid {AvoidGeometry()}, active {container.gameObject.activeInHierarchy}, "
                + $"frame {Time.frameCount}";
        }
    }

    /// <summary>
    /// Stays null until the first Show with keywords.
    /// </summary>
    public RectTransform Container => container;

    /// Вешает стек на anchor — прямоугольник блока-источника. style — образец
    /// текста: с него берутся шрифт, материал и цвет тела плашки. width —
    /// ширина плашки в пикселях (0 — по ширине блока), fontSize — размер
    /// текста, sides — порядок сторон, куда пробовать встать.
    public static KeywordBoxStack Attach(RectTransform anchor, TMP_Text style, float width,
        float fontSize, params Side[] sides)
    {
        // Reuses a component already on the anchor, so calling Attach again reconfigures the same
        // stack instead of adding a second one.
        if (anchor == null) return null;
        KeywordBoxStack s = anchor.GetComponent<KeywordBoxStack>();
        if (s == null) s = anchor.gameObject.AddComponent<KeywordBoxStack>();
        s.anchor = anchor;
        // Forces the next Place to compute a fresh position for the new settings.
        s.lastPlaced = false;
        s.style = style;
        s.width = width;
        s.fontSize = fontSize;
        // A null or empty side list falls back to Right, Left, Below, Above; InsideRight is used
        // only when passed explicitly.
        s.sides = sides != null && sides.Length > 0 ? sides
            : new[] { Side.Right, Side.Left, Side.Below, Side.Above };
        return s;
    }

    /// Какое-то окно на пути к корневому холсту ещё доигрывает всплывание
    /// (см. SmoothScaler.PopRemaining).
    static bool Popping(Transform t)
    {
        // Walks up from t and stops at the root canvas without checking it; any scaler with more
        // than LandedWithin of its pop left counts.
        for (Transform p = t; p != null; p = p.parent)
        {
            Canvas c = p.GetComponent<Canvas>();
            if (c != null && c.isRootCanvas) break;
            SmoothScaler s = p.GetComponent<SmoothScaler>();
            if (s != null && s.PopRemaining > LandedWithin) return true;
        }
        return false;
    }

    /// <summary>
    /// Same walk as Popping, but any scaler that reports IsClosing counts.
    /// </summary>
    static bool Closing(Transform t)
    {
        for (Transform p = t; p != null; p = p.parent)
        {
            Canvas c = p.GetComponent<Canvas>();
            if (c != null && c.isRootCanvas) break;
            SmoothScaler s = p.GetComponent<SmoothScaler>();
            if (s != null && s.IsClosing) return true;
        }
        return false;
    }

    /// Обёртка по AdvancedTextDisplayer: стек вешается на панель его блока,
    /// образцом служит его textComponent с подогнанным размером.
    public static KeywordBoxStack ForDisplayer(AdvancedTextDisplayer displayer, float width,
        params Side[] sides)
    {
        // Returns null without touching the displayer when it or its text is missing.
        if (displayer == null || displayer.textComponent == null) return null;
        KeywordBoxStack stack = Attach(PanelOf(displayer.transform), displayer.textComponent,
            width, FontSizeFor(displayer.textComponent), sides);
        // Ties the stack's visibility to the displayer, because LateUpdate hides the stack when
        // this object goes inactive.
        if (stack != null) stack.source = displayer.gameObject;
        // If PanelOf yields no RectTransform, Attach returns null and this clears the displayer's
        // KeywordBoxes.
        displayer.KeywordBoxes = stack;
        return stack;
    }

    /// <summary>
    /// Takes 62% of the fixed size, or of the auto-size maximum, rounded and clamped to 18–30; for
    /// example 36 gives 22.32 and then 22, while an auto-size max of 72 gives 45 and is clamped to
    /// 30; a null text gives 24.
    /// </summary>
    public static float FontSizeFor(TMP_Text text)
    {
        if (text == null) return 24f;
        return Mathf.Clamp(Mathf.Round((text.enableAutoSizing ? text.fontSizeMax : text.fontSize) * 0.62f),
            18f, 30f);
    }

    /// Ближайший родительский фоновый прямоугольник: блок с NES-рамкой или
    /// с видимой подложкой; иначе — сам t.
    public static RectTransform PanelOf(Transform t)
    {
        // The search stops at the first object carrying any Canvas, nested ones included, without
        // testing that object; an Image counts when it is enabled and has alpha above 0.01.
        for (Transform p = t; p != null; p = p.parent)
        {
            if (p.GetComponent<Canvas>() != null) break;
            if (p.Find("NesFrame") != null) return p as RectTransform;
            Image img = p.GetComponent<Image>();
            if (img != null && img.enabled && img.color.a > 0.01f) return p as RectTransform;
        }
        // Falls back to t itself, which is null when t is not a RectTransform.
        return t as RectTransform;
    }

    /// Показывает плашки для всех ключевых слов текста и возвращает текст,
    /// размеченный глоссарием.
    public string ShowFor(string text)
    {
        // The keyword list goes to Show, and the annotated string is returned for the caller to
        // display.
        List<KeywordGlossary.Keyword> keywords;
        string clean = KeywordGlossary.Annotate(text, out keywords);
        Show(keywords);
        return clean;
    }

    public void Show(List<KeywordGlossary.Keyword> keywords)
    {
        // Nothing to explain, or no anchor, hides the stack instead of building it.
        if (keywords == null || keywords.Count == 0 || anchor == null)
        {
            Hide();
            return;
        }

        // Identical content, font size and width on an active container return early; rebuilding
        // would zero the alpha and make an already revealed stack wait to settle again.
        if (container != null && container.gameObject.activeSelf
            && SameAsShown(keywords) && Mathf.Approximately(lastFontSize, fontSize)
            && Mathf.Approximately(lastWidth, width))
            return;
        lastFontSize = fontSize;
        lastWidth = width;

        EnsureContainer();
        Transform root = RootFor(anchor);
        // Re-parents when the anchor has moved under a different root canvas since the container
        // was created.
        if (container.parent != root) container.SetParent(root, false);
        // For example, an anchor 180 wide with width 0 gives 240, and one 300 wide gives 300.
        float boardWidth = width > 0 ? width : Mathf.Max(MinWidth, anchor.rect.width);
        container.sizeDelta = new Vector2(boardWidth, container.sizeDelta.y);
        lastPlaced = false;
        shown.Clear();
        shown.AddRange(keywords);

        while (boxes.Count < keywords.Count) boxes.Add(NewBox(boxes.Count));
        for (int i = 0; i < boxes.Count; i++)
        {
            bool use = i < keywords.Count;
            boxes[i].root.SetActive(use);
            if (!use) continue;
            boxes[i].title.fontSize = fontSize;
            boxes[i].body.fontSize = fontSize;
            boxes[i].title.text = keywords[i].name;
            boxes[i].body.text = KeywordGlossary.Highlight(keywords[i].Definition);
        }

        container.gameObject.SetActive(true);
        // Moves the container last among its root-canvas siblings, so it draws over them.
        container.SetAsLastSibling();
        // Rebuilds the layout now so that container.rect has its real height when Place runs
        // below.
        LayoutRebuilder.ForceRebuildLayoutImmediate(container);
        // Resets the settle state; the stack stays invisible until LateUpdate sees SettleFrames
        // still frames.
        group.alpha = 0f;
        stableFrames = 0;
        hasSettle = false;
        revealed = false;
        Place();
    }

    /// <summary>
    /// Compares position by position, so the same keywords in another order count as different; two
    /// entries match when they are the same object or share both id and Definition.
    /// </summary>
    bool SameAsShown(List<KeywordGlossary.Keyword> keywords)
    {
        if (keywords.Count != shown.Count) return false;
        for (int i = 0; i < keywords.Count; i++)
            if (keywords[i] != shown[i] && (keywords[i]?.id != shown[i]?.id
                                            || keywords[i]?.Definition != shown[i]?.Definition)) return false;
        return true;
    }

    /// <summary>
    /// Only deactivates the container; the boxes stay pooled for the next Show.
    /// </summary>
    public void Hide()
    {
        shown.Clear();
        revealed = false;
        if (container != null) container.gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs after the Update calls, so the anchor's movement and scaling for this frame are already
    /// applied when Place runs.
    /// </summary>
    void LateUpdate()
    {
        if (container == null || !container.gameObject.activeSelf || shown.Count == 0) return;
        // Блок мог исчезнуть сам — закрылся, сменился текст или совет.
        // Тогда прятать плашку вместе с ним.
        if (source != null && !source.activeInHierarchy) { Hide(); return; }
        // Any change resets the counter; it stops counting at SettleFrames.
        if (!HeldStill()) stableFrames = 0;
        else if (stableFrames < SettleFrames) stableFrames++;
        // Runs on every frame, revealed or not, because the anchor or its neighbours can move at
        // any time.
        Place();
        // Уезжающее окно — плашку не показывать; появляется она только
        // после того, как всё успокоилось.
        if (Closing(anchor)) revealed = false;
        else if (!revealed) revealed = stableFrames >= SettleFrames
            && !Popping(anchor) && !AvoidedPopping();
        // A placement that still crosses a line or area keeps the stack invisible even after it is
        // revealed.
        group.alpha = revealed && !blocked ? 1f : 0f;
    }

    /// Кто-то из соседей ещё всплывает.
    bool AvoidedPopping()
    {
        // Calls each neighbour delegate again; hidden or missing neighbours are ignored.
        foreach (var f in avoiders.Values)
        {
            RectTransform r = f();
            if (r != null && r.gameObject.activeInHierarchy && Popping(r)) return true;
        }
        return false;
    }

    /// Ни размер блока, ни положение соседей не сдвинулись с прошлого кадра.
    bool HeldStill()
    {
        // Compares this frame with the snapshot from the previous call: the anchor size must be
        // within 0.5 units (sqrMagnitude below 0.25), and each neighbour corner within
        // SettleSlack, so a shift of 2 units counts as movement. The first call returns false
        // because there is no snapshot yet.
        AvoidBounds(nowAvoid);
        bool same = hasSettle && (anchor.rect.size - settleSize).sqrMagnitude < 0.25f
            && nowAvoid.Count == settleAvoid.Count;
        for (int i = 0; same && i < nowAvoid.Count; i++)
        {
            Vector4 d = nowAvoid[i] - settleAvoid[i];
            same = Mathf.Max(Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.y)),
                Mathf.Max(Mathf.Abs(d.z), Mathf.Abs(d.w))) <= SettleSlack;
        }
        // The snapshot is replaced on every call, so stillness is measured only from one frame to
        // the next.
        hasSettle = true;
        settleSize = anchor.rect.size;
        settleAvoid.Clear();
        settleAvoid.AddRange(nowAvoid);
        return same;
    }

    /// Прямоугольники всех соседей в системе корневого холста.
    void AvoidBounds(List<Vector4> into)
    {
        // Produces one entry per registered neighbour, in root-canvas space, using the predicted
        // post-pop corners.
        into.Clear();
        RectTransform root = RootCanvas();
        foreach (var f in avoiders.Values)
        {
            RectTransform r = f();
            if (r == null || !r.gameObject.activeInHierarchy || root == null)
            { into.Add(new Vector4(-1e6f, -1e6f, -1e6f, -1e6f)); continue; }
            FinalWorldCorners(r, out Vector3 min, out Vector3 max);
            Vector3 lo = root.InverseTransformPoint(min);
            Vector3 hi = root.InverseTransformPoint(max);
            into.Add(new Vector4(lo.x, lo.y, hi.x, hi.y));
        }
    }

    RectTransform RootCanvas()
    {
        // Looks the root up again only when the anchor is no longer inside the cached root, for
        // example after being re-parented.
        if (anchor != null && (rootCanvas == null || !anchor.IsChildOf(rootCanvas)))
        {
            Canvas c = anchor.GetComponentInParent<Canvas>();
            rootCanvas = c != null ? (RectTransform)c.rootCanvas.transform : null;
        }
        return rootCanvas;
    }

    /// Хеш мировых положений соседей.
    int AvoidGeometry()
    {
        // Rounds the corners to whole world units, so smaller movement does not change the hash;
        // overflow wraps because of unchecked.
        unchecked
        {
            int s = 17;
            foreach (var f in avoiders.Values)
            {
                RectTransform r = f();
                if (r == null || !r.gameObject.activeInHierarchy) { s = s * 31; continue; }
                FinalWorldCorners(r, out Vector3 min, out Vector3 max);
                s = s * 31 + Mathf.RoundToInt(min.x); s = s * 31 + Mathf.RoundToInt(min.y);
                s = s * 31 + Mathf.RoundToInt(max.x); s = s * 31 + Mathf.RoundToInt(max.y);
            }
            return s;
        }
    }

    /// Во сколько раз вырастет (или уменьшится) t, когда все SmoothScaler на
    /// пути к корневому холсту дойдут до своего итогового масштаба.
    static Vector2 PopFactor(Transform t)
    {
        // Multiplies, per axis, ShownScale divided by the current localScale over every scaler
        // below the root canvas; for example a scaler at 0.5 heading to 1 gives 2. An axis whose
        // current scale is near zero or whose target is not positive keeps its factor unchanged.
        Vector2 f = Vector2.one;
        for (Transform p = t; p != null; p = p.parent)
        {
            Canvas c = p.GetComponent<Canvas>();
            if (c != null && c.isRootCanvas) break;
            SmoothScaler s = p.GetComponent<SmoothScaler>();
            if (s == null) continue;
            Vector3 cur = p.localScale, done = s.ShownScale;
            if (Mathf.Abs(cur.x) > 0.0001f && done.x > 0f) f.x *= done.x / cur.x;
            if (Mathf.Abs(cur.y) > 0.0001f && done.y > 0f) f.y *= done.y / cur.y;
        }
        return f;
    }

    /// Мировые углы прямоугольника такими, какими они станут после
    /// всплывания хозяев (см. PopFactor).
    void FinalWorldCorners(RectTransform rt, out Vector3 min, out Vector3 max)
    {
        // GetWorldCorners fills bottom-left at index 0 and top-right at index 2; offsets from the
        // pivot's world position are scaled by the pop factor, and Min and Max keep the order
        // right if a factor flips them.
        rt.GetWorldCorners(corners);
        Vector3 s = (Vector3)PopFactor(rt); s.z = 1f;
        Vector3 o = rt.position;
        Vector3 a = o + Vector3.Scale(corners[0] - o, s), b = o + Vector3.Scale(corners[2] - o, s);
        min = Vector3.Min(a, b);
        max = Vector3.Max(a, b);
    }

    void EnsureContainer()
    {
        // Runs once per container; if the container has been destroyed it compares equal to null
        // here, so the old boxes, which went with it, are cleared from the pool.
        if (container != null) return;
        boxes.Clear();
        lastPlaced = false;
        GameObject go = new GameObject("KeywordBoxes", typeof(RectTransform));
        container = (RectTransform)go.transform;
        container.SetParent(RootFor(anchor), false);
        container.anchorMin = container.anchorMax = new Vector2(0.5f, 0.5f);
        // A top-left pivot makes the container's position equal the top-left point that Place
        // computes.
        container.pivot = new Vector2(0f, 1f);
        container.sizeDelta = new Vector2(Mathf.Max(width, MinWidth), 0f);

        // Keeps any layout group on the root canvas from moving or resizing the container.
        go.AddComponent<LayoutElement>().ignoreLayout = true;
        group = go.AddComponent<CanvasGroup>();
        // Starts invisible, does not take input and lets clicks pass through to what lies below.
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;

        VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
        layout.spacing = Gap;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        // Height follows the boxes; width is left alone because Show and LayOut set it directly.
        ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
    }

    Box NewBox(int index)
    {
        GameObject root = new GameObject("Keyword" + index, typeof(RectTransform));
        root.transform.SetParent(container, false);
        Image box = root.AddComponent<Image>();
        CopyBackground(box);
        box.raycastTarget = false;
        // Плашки с NES-рамкой стыкуются рамка к рамке, без зазора.
        if (box.sprite == NesWindow.FrameSprite
            && container.TryGetComponent(out VerticalLayoutGroup stack))
            stack.spacing = -Gap / Mathf.Max(0.0001f, box.pixelsPerUnitMultiplier);

        VerticalLayoutGroup layout = root.AddComponent<VerticalLayoutGroup>();
        // Внутри NES-рамки отступ больше на ширину самой рамки.
        float pad = Mathf.RoundToInt(fontSize * 0.5f);
        if (box.sprite == NesWindow.FrameSprite) pad += Mathf.RoundToInt(12f);
        // Блокам с боковой рамкой — ещё и её отступ.
        if (anchor != null)
        {
            // Adds the side frame's own padding when the anchor has a HudSideFrame child with
            // HudSidePad.
            HudSidePad hp = anchor.Find("HudSideFrame")?.GetComponent<HudSidePad>();
            if (hp != null) pad += Mathf.RoundToInt(hp.Pad);
        }
        layout.padding = new RectOffset(Mathf.RoundToInt(pad), Mathf.RoundToInt(pad),
            Mathf.RoundToInt(pad) - 2, Mathf.RoundToInt(pad));
        layout.spacing = 2f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        // The title uses the fixed yellow titleColor; the body takes the style's colour, or white
        // without a style.
        return new Box
        {
            root = root,
            title = NewText(root.transform, "Title", titleColor),
            body = NewText(root.transform, "Body",
                style != null ? style.color : Color.white),
        };
    }

    TextMeshProUGUI NewText(Transform parent, string name, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        // The style's font and shared material take precedence; the font from WithFont applies
        // only when there is no style.
        if (style != null)
        {
            t.font = style.font;
            t.fontSharedMaterial = style.fontSharedMaterial;
        }
        else if (font != null) t.font = font;
        // Auto sizing is off so the size set by Show sticks; normal wrapping with overflow lets
        // the layout grow the box taller instead of cutting the text.
        t.enableAutoSizing = false;
        t.fontSize = fontSize;
        t.color = color;
        t.richText = true;
        t.textWrappingMode = TextWrappingModes.Normal;
        t.overflowMode = TextOverflowModes.Overflow;
        t.alignment = TextAlignmentOptions.TopLeft;
        t.raycastTarget = false;
        return t;
    }

    /// Фон плашки — копия фона хозяина: боковой рамки, NES-рамки, его
    /// собственной подложки или крупной дочерней; иначе — запасная тёмная
    /// заливка. Прозрачность не ниже MinBackgroundAlpha.
    void CopyBackground(Image target)
    {
        // Checked in order: HudSideFrame with a sprite, an enabled NesFrame, the anchor's own
        // visible Image, and then a large child Image; the first match wins.
        Transform frame = anchor.Find("HudSideFrame");
        if (frame != null && frame.TryGetComponent<Image>(out Image hs) && hs.sprite != null)
        {
            target.sprite = hs.sprite;
            target.type = hs.type;
            target.pixelsPerUnitMultiplier = hs.pixelsPerUnitMultiplier;
            target.color = hs.color;
            return;
        }
        Transform nes = anchor.Find("NesFrame");
        if (nes != null && nes.TryGetComponent<Image>(out Image nesImg) && nesImg.enabled)
        {
            target.sprite = nesImg.sprite;
            target.type = nesImg.type;
            target.pixelsPerUnitMultiplier = nesImg.pixelsPerUnitMultiplier;
            target.color = nesImg.color;
            return;
        }

        Image own = anchor.GetComponent<Image>();
        if (own == null || !own.enabled || own.color.a <= 0.01f) own = null;
        if (own == null)
        {
            // Includes inactive children, but only Images that are themselves enabled, visible and
            // at least 80% of the anchor's width and height; Images inside the container, meaning
            // the boxes, are skipped.
            foreach (Image candidate in anchor.GetComponentsInChildren<Image>(true))
            {
                if (candidate.transform.IsChildOf(container) || !candidate.enabled
                    || candidate.color.a <= 0.01f) continue;
                Rect cr = ((RectTransform)candidate.transform).rect;
                if (cr.width < anchor.rect.width * 0.8f
                    || cr.height < anchor.rect.height * 0.8f) continue;
                own = candidate;
                break;
            }
        }
        // With nothing suitable found, the box gets an opaque near-black fill with no sprite.
        if (own == null) { target.color = FallbackBackground; return; }

        target.sprite = own.sprite;
        target.type = own.type;
        target.pixelsPerUnitMultiplier = own.pixelsPerUnitMultiplier;
        Color c = own.color;
        // With MinBackgroundAlpha at 1, a translucent source background is copied fully opaque.
        c.a = Mathf.Max(c.a, MinBackgroundAlpha);
        target.color = c;
    }

    void Place()
    {
        if (anchor == null || container == null) return;

        // The container lives on the root canvas, so its local scale is set to anchor scale
        // divided by parent scale to match the anchor; for example 0.5 / 0.25 gives 2.
        Vector3 lossy = anchor.lossyScale;
        Vector3 parentLossy = container.parent != null ? container.parent.lossyScale : Vector3.one;
        if (Mathf.Abs(lossy.x) < 0.0001f || Mathf.Abs(lossy.y) < 0.0001f
            || Mathf.Abs(parentLossy.x) < 0.000001f || Mathf.Abs(parentLossy.y) < 0.000001f)
        {
            // Окно-хозяин успело схлопнуть scale до нуля — не делить на ноль.
            container.localScale = Vector3.zero;
            return;
        }
        container.localScale = new Vector3(lossy.x / parentLossy.x, lossy.y / parentLossy.y, 1f);

        Rect anchorRect = anchor.rect;
        // Inverting the pop factor maps current anchor-local distances to their size once the pop
        // ends; while the anchor is at half scale heading to 1, a screen edge 800 local units away
        // becomes 400.
        Vector2 pop = PopFactor(anchor);
        Vector3 final = new Vector3(1f / Mathf.Max(0.0001f, pop.x),
            1f / Mathf.Max(0.0001f, pop.y), 1f);
        // Without a root canvas the bounds stay infinite; TryNarrowed, TrySlidPast and the clamp
        // in LeastInTheWay check for this and skip.
        Rect screen = new Rect(float.NegativeInfinity, float.NegativeInfinity,
            float.PositiveInfinity, float.PositiveInfinity);
        if (RootCanvas() != null)
        {
            rootCanvas.GetWorldCorners(corners);
            Vector3 lo = Vector3.Scale(anchor.InverseTransformPoint(corners[0]), final);
            Vector3 hi = Vector3.Scale(anchor.InverseTransformPoint(corners[2]), final);
            screen = Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
        }
        // Lines and areas must be gathered here, before their signatures and any Blocked check.
        CollectLines(final);
        CollectAreas(final);
        // Ни хозяин, ни экран, ни соседи не менялись с прошлого кадра —
        // размещение остаётся прежним.
        PlaceKey key = new PlaceKey(anchor.position, anchorRect.size, screen.size,
            shown.Count, ((AvoidSignature() * 397 ^ AvoidGeometry()) * 31 + LinesSignature()) * 31 + AreasSignature());
        // On a cache hit the stored top-left is reapplied and the blocked state is not recomputed.
        if (lastPlaced && key.Equals(lastKey))
        {
            container.position = anchor.TransformPoint(new Vector3(lastTopLeft.x, lastTopLeft.y, 0f));
            return;
        }
        List<Rect> avoid = AvoidRects(final);
        // An already revealed stack keeps its last spot while that spot stays on screen and clear
        // of neighbours, lines, areas and the anchor, so it does not jump between sides.
        if (lastPlaced && revealed)
        {
            Rect kept = Area(lastTopLeft, container.rect.size);
            if (OnScreen(kept, screen) && Covered(kept, avoid) <= 0f && !Blocked(kept)
                && Covered(kept, new List<Rect> { anchorRect }) <= 0f)
            {
                // Прошлое положение всё ещё годится — не перескакивать.
                blocked = false;
                lastKey = key;
                container.position = anchor.TransformPoint(new Vector3(lastTopLeft.x, lastTopLeft.y, 0f));
                return;
            }
        }
        float w = width > 0f ? width : Mathf.Max(MinWidth, anchorRect.width);
        // The fallbacks run in order: full width on any side, narrowed to the space left to a
        // screen edge, slid down below neighbours, and finally the spot with the least overlap.
        if (!TryPlace(w, anchorRect, screen, avoid, out Vector2 topLeft))
            if (!TryNarrowed(w, anchorRect, screen, avoid, out topLeft))
                if (!TrySlidPast(w, anchorRect, screen, avoid, out topLeft))
                    topLeft = LeastInTheWay(w, anchorRect, screen, avoid);
        // Recorded for LateUpdate, which keeps the stack invisible while the chosen spot is
        // blocked.
        blocked = Blocked(Area(topLeft, container.rect.size));
        lastKey = key;
        lastPlaced = true;
        lastTopLeft = topLeft;
        container.position = anchor.TransformPoint(new Vector3(topLeft.x, topLeft.y, 0f));
    }

    /// Задаёт соседа, на которого плашка не должна заходить.
    public void SetAvoid(string key, System.Func<RectTransform> rect)
    {
        // Registering under an existing key replaces that neighbour; the delegate is invoked again
        // on every frame.
        avoiders[key] = rect;
        lastPlaced = false;
    }

    /// Какие из соседей сейчас видны.
    int AvoidSignature()
    {
        // Hidden or missing neighbours add 0, so this changes when a neighbour appears, disappears
        // or is swapped for another object.
        unchecked
        {
            int s = 17;
            foreach (var f in avoiders.Values)
            {
                RectTransform r = f();
                s = s * 31 + (r != null && r.gameObject.activeInHierarchy ? r.GetInstanceID() : 0);
            }
            return s;
        }
    }

    /// Прямоугольники соседей в системе anchor с учётом итогового масштаба.
    List<Rect> AvoidRects(Vector3 toFinal)
    {
        // Hidden neighbours are skipped here, unlike in AvoidBounds; the rects are in anchor-local
        // space at the post-pop scale.
        List<Rect> result = new List<Rect>();
        foreach (var f in avoiders.Values)
        {
            RectTransform r = f();
            if (r == null || !r.gameObject.activeInHierarchy) continue;
            FinalWorldCorners(r, out Vector3 min, out Vector3 max);
            Vector3 lo = Vector3.Scale(anchor.InverseTransformPoint(min), toFinal);
            Vector3 hi = Vector3.Scale(anchor.InverseTransformPoint(max), toFinal);
            result.Add(Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y),
                Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y)));
        }
        return result;
    }

    /// Задаёт ломаные в экранных координатах, которые плашка не должна
    /// пересекать.
    public void SetAvoidLines(string key, System.Func<IReadOnlyList<Vector2[]>> screenLines)
    {
        // The points are screen pixels; CollectLines converts them on every Place.
        lineAvoiders[key] = screenLines;
        lastPlaced = false;
    }

    /// <summary>
    /// Flattens every polyline into linePoints, with lineStarts holding each line's first index.
    /// </summary>
    void CollectLines(Vector3 toFinal)
    {
        linePoints.Clear();
        lineStarts.Clear();
        if (lineAvoiders.Count == 0) return;
        // A null camera is what RectTransformUtility expects for a screen-space overlay canvas.
        Canvas screenCanvas = rootCanvas != null ? rootCanvas.GetComponent<Canvas>() : null;
        Camera cam = screenCanvas != null && screenCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? screenCanvas.worldCamera : null;
        foreach (var source in lineAvoiders.Values)
        {
            IReadOnlyList<Vector2[]> lines = source();
            if (lines == null) continue;
            foreach (Vector2[] line in lines)
            {
                // A polyline needs at least two points to form a segment.
                if (line == null || line.Length < 2) continue;
                lineStarts.Add(linePoints.Count);
                foreach (Vector2 sp in line)
                {
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        anchor, sp, cam, out Vector2 lp);
                    linePoints.Add(new Vector2(lp.x * toFinal.x, lp.y * toFinal.y));
                }
            }
        }
    }

    int LinesSignature()
    {
        unchecked
        {
            int s = lineStarts.Count;
            foreach (Vector2 p in linePoints)
            {
                // Points are snapped to a 4-unit grid before hashing, so smaller jitter keeps the
                // cached placement.
                s = s * 31 + Mathf.RoundToInt(p.x / 4f) * 7919 + Mathf.RoundToInt(p.y / 4f);
            }
            return s;
        }
    }

    /// Прямоугольник (с запасом LineMargin) пересекает одну из ломаных.
    bool CrossesLine(Rect r)
    {
        if (lineStarts.Count == 0) return false;
        // Inflating the rect by LineMargin (10 units) keeps the box at least that far from any
        // line.
        r = Rect.MinMaxRect(r.xMin - LineMargin, r.yMin - LineMargin,
            r.xMax + LineMargin, r.yMax + LineMargin);
        for (int l = 0; l < lineStarts.Count; l++)
        {
            // Segments are tested only between consecutive points of the same line, never across
            // the boundary between two lines.
            int stop = l + 1 < lineStarts.Count ? lineStarts[l + 1] : linePoints.Count;
            for (int i = lineStarts[l]; i + 1 < stop; i++)
                if (SegmentHits(r, linePoints[i], linePoints[i + 1])) return true;
        }
        return false;
    }

    bool Blocked(Rect r)
    {
        return CrossesLine(r) || CoversArea(r);
    }

    Vector2 LayOut(float w)
    {
        // Rebuilds only when the width differs by more than 0.5; the container keeps the new width
        // afterwards, so callers that try narrower widths restore it themselves.
        if (Mathf.Abs(container.sizeDelta.x - w) > 0.5f)
        {
            container.sizeDelta = new Vector2(w, container.sizeDelta.y);
            LayoutRebuilder.ForceRebuildLayoutImmediate(container);
        }
        return container.rect.size;
    }

    static Rect Area(Vector2 topLeft, Vector2 size)
    {
        // Rect y grows upward, so the box runs from its top-left down by its height.
        return new Rect(topLeft.x, topLeft.y - size.y, size.x, size.y);
    }

    static bool OnScreen(Rect r, Rect screen)
    {
        // Allows half a unit of overhang on each edge.
        return r.xMin >= screen.xMin - 0.5f && r.xMax <= screen.xMax + 0.5f
            && r.yMax <= screen.yMax + 0.5f && r.yMin >= screen.yMin - 0.5f;
    }

    /// Суммарная площадь пересечения с прямоугольниками avoid.
    static float Covered(Rect r, List<Rect> avoid)
    {
        // Overlaps thinner than 0.5 on either axis are ignored, so r spanning 0..100 against a
        // spanning 99.8..200 adds nothing; overlaps with several rects are summed.
        float sum = 0f;
        foreach (Rect a in avoid)
        {
            float x = Mathf.Min(r.xMax, a.xMax) - Mathf.Max(r.xMin, a.xMin);
            float y = Mathf.Min(r.yMax, a.yMax) - Mathf.Max(r.yMin, a.yMin);
            if (x > 0.5f && y > 0.5f) sum += x * y;
        }
        return sum;
    }

    bool TryPlace(float w, Rect a, Rect screen, List<Rect> avoid, out Vector2 topLeft)
    {
        Vector2 size = LayOut(w);
        foreach (Side side in sides)
        {
            topLeft = TopLeft(side, a, size, screen);
            Rect r = Area(topLeft, size);
            // Takes the first side in order that is on screen, overlaps no neighbour and is not
            // blocked.
            if (OnScreen(r, screen) && Covered(r, avoid) <= 0f && !Blocked(r)) return true;
        }
        topLeft = default;
        return false;
    }

    /// То же, но сбоку плашка сужается до места, оставшегося до края экрана.
    bool TryNarrowed(float full, Rect a, Rect screen, List<Rect> avoid, out Vector2 topLeft)
    {
        topLeft = default;
        if (float.IsInfinity(screen.xMin)) return false;
        foreach (Side side in sides)
        {
            // Only Left and Right can narrow: the width is the gap to the screen edge minus a Gap
            // on each side. For example, screen.xMax 960 and a.xMax 600 give 960 - 8 - 608 = 344,
            // which is used when the full width is 400.
            float avail = side == Side.Left ? a.xMin - Gap - (screen.xMin + Gap)
                : side == Side.Right ? screen.xMax - Gap - (a.xMax + Gap) : 0f;
            // Skips widths below MinWidth and cases where the full width already fits.
            if (avail < MinWidth || avail >= full) continue;
            Vector2 size = LayOut(Mathf.Floor(avail));
            topLeft = TopLeft(side, a, size, screen);
            Rect r = Area(topLeft, size);
            if (OnScreen(r, screen) && Covered(r, avoid) <= 0f && !Blocked(r)) return true;
        }
        LayOut(full);   // вернуть полную ширину
        return false;
    }

    /// Сбоку, но сдвинувшись вниз под соседей, на которых плашка заходит.
    bool TrySlidPast(float w, Rect a, Rect screen, List<Rect> avoid, out Vector2 topLeft)
    {
        topLeft = default;
        // Needs neighbours and a finite screen; only Left and Right are slid.
        if (avoid.Count == 0 || float.IsInfinity(screen.yMin)) return false;
        Vector2 size = LayOut(w);
        foreach (Side side in sides)
        {
            if (side != Side.Left && side != Side.Right) continue;
            Vector2 tl = TopLeft(side, a, size, screen);
            Rect r = Area(tl, size);
            // Each pass moves the top to Gap below the lowest bottom edge among the neighbours
            // still overlapped; passes stop when the box is clear or after one pass per neighbour.
            for (int pass = 0; pass < avoid.Count && Covered(r, avoid) > 0f; pass++)
            {
                float minY = float.MaxValue;
                foreach (Rect n in avoid)
                    if (Covered(r, new List<Rect> { n }) > 0f) minY = Mathf.Min(minY, n.yMin);
                tl.y = minY - Gap;
                r = Area(tl, size);
            }
            if (OnScreen(r, screen) && Covered(r, avoid) <= 0f && !Blocked(r))
            {
                topLeft = tl;
                return true;
            }
        }
        LayOut(w);
        return false;
    }

    /// Осталось только положение, где плашка меньше всего мешает.
    Vector2 LeastInTheWay(float w, Rect a, Rect screen, List<Rect> avoid)
    {
        Vector2 size = LayOut(w);
        // sides is never empty after Attach, so sides[0] is a valid starting point.
        Vector2 best = TopLeft(sides[0], a, size, screen);
        float use = float.MaxValue;
        foreach (Side side in sides)
        {
            Vector2 tl = TopLeft(side, a, size, screen);
            if (!float.IsInfinity(screen.xMin))
            {
                tl.x = Mathf.Clamp(tl.x, screen.xMin,
                    Mathf.Max(screen.xMin, screen.xMax - size.x));
                // If the box is taller than the screen, the lower bound collapses to screen.yMax,
                // pinning the top to the top of the screen.
                tl.y = Mathf.Clamp(tl.y, Mathf.Min(screen.yMax, screen.yMin + size.y), screen.yMax);
            }
            // A blocked spot adds 1e9, so any unblocked spot beats it; a later side must score
            // more than 0.5 lower to win, so earlier sides win ties.
            float score = Covered(Area(tl, size), avoid) + (Blocked(Area(tl, size)) ? 1e9f : 0f);
            if (score < use - 0.5f) { best = tl; use = score; }
        }
        return best;
    }

    /// <summary>
    /// The container is not a child of the anchor, so it has to be hidden explicitly when this
    /// component is disabled.
    /// </summary>
    void OnDisable()
    {
        Hide();
    }

    void OnDestroy()
    {
        // Destroyed explicitly because it lives under the root canvas and would otherwise outlive
        // the anchor.
        if (container != null) Destroy(container.gameObject);
    }

    static Transform RootFor(RectTransform anchor)
    {
        Canvas c = anchor.GetComponentInParent<Canvas>();
        // Without any canvas the anchor itself becomes the parent.
        return c != null ? c.rootCanvas.transform : anchor;
    }

    static Vector2 TopLeft(Side side, Rect a, Vector2 size, Rect screen)
    {
        // Right and Left align the top with the anchor's top; Above and Below align the left edge,
        // clamped to the screen; InsideRight sits inside the anchor's top-right corner, inset by 2
        // * Gap. Any other value falls back to Right.
        switch (side)
        {
            case Side.Left: return new Vector2(a.xMin - Gap - size.x, a.yMax);
            case Side.Above: return new Vector2(AlignX(a.xMin, size.x, screen), a.yMax + Gap + size.y);
            case Side.Below: return new Vector2(AlignX(a.xMin, size.x, screen), a.yMin - Gap);
            case Side.InsideRight: return new Vector2(a.xMax - 2 * Gap - size.x, a.yMax - 2 * Gap);
            default: return new Vector2(a.xMax + Gap, a.yMax);
        }
    }

    static float AlignX(float x, float w, Rect screen)
    {
        if (float.IsInfinity(screen.xMax)) return x;
        // Shifts the left edge so the box fits horizontally; a box wider than the screen is pinned
        // to screen.xMin.
        return Mathf.Max(screen.xMin, Mathf.Min(x, screen.xMax - w));
    }

    static readonly Color FallbackBackground = new Color(0.06f, 0.06f, 0.08f, 1f);
    Color titleColor = new Color(0.97f, 0.84f, 0.45f);

    /// <summary>
    /// One pooled keyword box: the framed root, with the title above the body inside its layout.
    /// </summary>
    sealed class Box
    {
        public GameObject root;
        public TextMeshProUGUI title;
        public TextMeshProUGUI body;
    }

    readonly struct PlaceKey
    {
        readonly Vector3 position;
        readonly Vector2 anchorSize, screenSize;
        readonly int count;
        readonly int avoid;

        public PlaceKey(Vector3 position, Vector2 anchorSize, Vector2 screenSize, int count, int avoid)
        {
            this.position = position;
            this.anchorSize = anchorSize;
            this.screenSize = screenSize;
            this.count = count;
            this.avoid = avoid;
        }

        public bool Equals(PlaceKey o)
        {
            // Vectors match within 0.5 units; counts and the combined hash must match exactly.
            return (position - o.position).sqrMagnitude < 0.25f
                && (anchorSize - o.anchorSize).sqrMagnitude < 0.25f
                && (screenSize - o.screenSize).sqrMagnitude < 0.25f
                && count == o.count
                && avoid == o.avoid;
        }
    }

    public enum Side { Right, Left, Above, Below, InsideRight }

    /// <summary>
    /// Pop left below this counts as landed for Popping.
    /// </summary>
    const float LandedWithin = 0.015f;
    /// <summary>
    /// Number of consecutive still frames, counted in LateUpdate, before the stack may reveal.
    /// </summary>
    const int SettleFrames = 2;
    int stableFrames;
    bool hasSettle;
    const float SettleSlack = 1.5f;
    Vector2 settleSize;
    bool blocked;
    const float LineMargin = 10f;

    const float MinWidth = 240f;
    PlaceKey lastKey;
    bool lastPlaced;
    Vector2 lastTopLeft;
    readonly List<Box> boxes = new List<Box>();
    readonly List<KeywordGlossary.Keyword> shown = new List<KeywordGlossary.Keyword>();
    readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// Starting at -1 keeps the first Show from matching the early-return check.
    /// </summary>
    float lastFontSize = -1f, lastWidth = -1f;
    /// <summary>
    /// Reused buffers for HeldStill: the previous frame's neighbour bounds and the current frame's.
    /// </summary>
    readonly List<Vector4> settleAvoid = new List<Vector4>();
    readonly List<Vector4> nowAvoid = new List<Vector4>();
    readonly Dictionary<string, System.Func<IReadOnlyList<Vector2[]>>> lineAvoiders
        = new Dictionary<string, System.Func<IReadOnlyList<Vector2[]>>>();
    readonly List<Vector2> linePoints = new List<Vector2>();
    readonly List<int> lineStarts = new List<int>();

    readonly Dictionary<string, System.Func<IReadOnlyList<Rect>>> areaAvoiders
        = new Dictionary<string, System.Func<IReadOnlyList<Rect>>>();
    readonly List<Rect> areas = new List<Rect>();
    readonly Dictionary<string, System.Func<RectTransform>> avoiders
        = new Dictionary<string, System.Func<RectTransform>>();

    /// Задаёт области в экранных координатах, на которые плашка не должна
    /// заходить.
    public void SetAvoidAreas(string key, System.Func<IReadOnlyList<Rect>> screenAreas)
    {
        // The rects are in screen pixels; replacing a key swaps that source and forces a fresh
        // placement.
        areaAvoiders[key] = screenAreas;
        lastPlaced = false;
    }

    void CollectAreas(Vector3 toFinal)
    {
        areas.Clear();
        if (areaAvoiders.Count == 0) return;
        Canvas screenCanvas = rootCanvas != null ? rootCanvas.GetComponent<Canvas>() : null;
        Camera cam = screenCanvas != null && screenCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? screenCanvas.worldCamera : null;
        foreach (var source in areaAvoiders.Values)
        {
            IReadOnlyList<Rect> rects = source();
            if (rects == null) continue;
            foreach (Rect r in rects)
            {
                // Converts only the min and max corners into anchor space, then rebuilds an
                // axis-aligned rect at the post-pop scale.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(anchor, r.min, cam, out Vector2 lo);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(anchor, r.max, cam, out Vector2 hi);
                lo = new Vector2(lo.x * toFinal.x, lo.y * toFinal.y);
                hi = new Vector2(hi.x * toFinal.x, hi.y * toFinal.y);
                areas.Add(Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y),
                    Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y)));
            }
        }
    }

    int AreasSignature()
    {
        unchecked
        {
            int s = areas.Count;
            foreach (Rect r in areas)
            {
                // Edges are snapped to a 16-unit grid, coarser than the line grid, before hashing.
                s = s * 31 + Mathf.RoundToInt(r.xMin / 16f) * 7919 + Mathf.RoundToInt(r.yMin / 16f);
                s = s * 31 + Mathf.RoundToInt(r.xMax / 16f) * 7919 + Mathf.RoundToInt(r.yMax / 16f);
            }
            return s;
        }
    }

    bool CoversArea(Rect r)
    {
        return areas.Count > 0 && Covered(r, areas) > 0f;
    }

    /// Пересекает ли отрезок ab прямоугольник (отсечение Лианга — Барски).
    static bool SegmentHits(Rect r, Vector2 a, Vector2 b)
    {
        // t0 and t1 bound the part of the segment, as a fraction from a to b, that lies inside the
        // rect; any edge that leaves that part empty rejects it. For example, a=(-10,5), b=(10,5)
        // against a rect with yMax 4 is horizontal and 1 above the rect, so the y test gets q=-1
        // and fails.
        float t0 = 0f, t1 = 1f;
        bool Clip(float p, float q)
        {
            // A segment parallel to this edge hits only if it lies on the inner side of it.
            if (Mathf.Abs(p) < 1e-6f) return q >= 0f;
            float t = q / p;
            if (p < 0f) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }
        Vector2 d = b - a;
        return Clip(-d.x, a.x - r.xMin) && Clip(d.x, r.xMax - a.x)
            && Clip(-d.y, a.y - r.yMin) && Clip(d.y, r.yMax - a.y);
    }
}
