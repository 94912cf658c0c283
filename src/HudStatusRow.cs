using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A row of status icons on one unit's card. Each status is drawn as a
/// rule, a buff or a debuff token, with its remaining turns where it has
/// any.
/// </summary>
public sealed class HudStatusRow : MonoBehaviour
{
  static readonly Color BuffColour = new Color32(52, 132, 232, 255);
  static readonly Color DebuffColour = new Color32(214, 52, 64, 255);
  static readonly Color RuleColour = new Color32(226, 178, 30, 255);

  /// <summary>Every live row, so <see cref="IconsFor"/> can find the icons
  /// drawn for a unit.</summary>
  static readonly List<HudStatusRow> Live = new List<HudStatusRow>();

  BattleUnit unit;
  HudPack pack;
  JObject spec;
  readonly List<GameObject> slots = new List<GameObject>();
  readonly List<StatusInstance> buffer = new List<StatusInstance>();
  float size, gap, width;
  int cols, rows;
  bool up, fan, alignRight;
  float inset;
  JArray rotations;
  float next;
  string shownKey;

  public static HudStatusRow Add(RectTransform root, JObject spec, BattleUnit unit, HudPack pack)
  {
    GameObject go = new GameObject("HudStatus", typeof(RectTransform))
    {
      layer = root.gameObject.layer
    };
    go.transform.SetParent(root, false);
    go.AddComponent<LayoutElement>().ignoreLayout = true;
    PackBattleHud.PlacePart((RectTransform) go.transform, spec["rect"]);

    HudStatusRow row = go.AddComponent<HudStatusRow>();
    row.unit = unit;
    row.pack = pack;
    row.spec = spec;
    row.size = spec["size"] != null ? (float) spec["size"] : 22;
    row.gap = spec["gap"] != null ? (float) spec["gap"] : 3;
    row.fan = (string) spec["layout"] == "fan";
    Vector2 rect = PackBattleHud.Vec(spec["rect"], 2, new Vector2(200, 24));
    row.width = spec["width"] != null ? (float) spec["width"] : rect.x;
    row.cols = spec["cols"] != null
      ? (int) spec["cols"]
      : Mathf.Max(1, Mathf.FloorToInt((rect.x + row.gap) / (row.size + row.gap)));
    row.rows = spec["rows"] != null ? (int) spec["rows"] : 1;
    row.up = spec["up"] != null && (bool) spec["up"];
    row.alignRight = (string) spec["align"] == "right";
    row.inset = spec["inset"] != null ? (float) spec["inset"] : row.size * 0.12f;
    row.rotations = spec["rotate"] as JArray;
    return row;
  }

  void OnEnable()
  {
    Live.Add(this);
  }

  void OnDisable()
  {
    Live.Remove(this);
  }

  /// <summary>Every status icon currently drawn on this unit's card, so a
  /// tooltip knows not to cover the one the player is naming. Empty when
  /// the HUD draws no status row for the unit.</summary>
  public static List<MonoBehaviour> IconsFor(BattleUnit who)
  {
    List<MonoBehaviour> found = new List<MonoBehaviour>();
    if (who == null) return found;
    foreach (HudStatusRow row in Live)
    {
      // Live can hold a row whose object was destroyed without OnDisable running. Unity's null
      // check catches that row.
      if (row == null || row.unit != who || !row.isActiveAndEnabled) continue;
      foreach (GameObject slot in row.slots)
      {
        HudStatusHover hover;
        if (slot != null && slot.activeInHierarchy && slot.TryGetComponent(out hover))
          found.Add(hover);
      }
    }
    // Topmost first, then left to right.
    return found.OrderByDescending(h => Mathf.Round(h.transform.position.y / 4))
      .ThenBy(h => h.transform.position.x)
      .ToList();
  }

  /// <summary>
  /// What kind of token a status is, taken from its data's category:
  /// <i>buff</i> and <i>debuff</i> as given, anything else a <i>rule</i>.
  /// </summary>
  public static string KindOf(StatusInstance s)
  {
    switch (s?.Header?.Json?.category)
    {
      case "buff": return "buff";
      case "debuff": return "debuff";
      default: return "rule";
    }
  }

  void LateUpdate()
  {
    // At most five times a second.
    if (unit?.member == null || Time.unscaledTime < next) return;
    // Unscaled time, so the row keeps updating while the game's time scale is paused or slowed.
    next = Time.unscaledTime + 0.2f;

    // The unit's on-hit marker first, then every status that is not hidden.
    buffer.Clear();
    // The marker goes in ahead of the statuses, but the sort below reorders by kind. Because
    // OrderBy is stable, the marker stays first among the entries of its own kind.
    if (unit.OnHitEffectsMarker != null) buffer.Add(unit.OnHitEffectsMarker);
    foreach (StatusInstance s in unit.member.GetAllActiveStatuses())
      if (s.Header?.Json?.hidden != true) buffer.Add(s);

    // Rules first, then buffs, then debuffs.
    List<StatusInstance> shown = buffer
      .OrderBy(s => KindOf(s) == "rule" ? 0 : KindOf(s) == "buff" ? 1 : 2)
      .ToList();

    // Rebuild only when a status or its remaining turns changed.
    string key = string.Join("|", shown.Select(s =>
      s.Header.Id + ":" + s.RemainingTurns));
    // The key holds the ids and turns in display order. Any change in either, including a reorder,
    // rebuilds every icon. An unchanged set costs nothing but the key string.
    if (key == shownKey) return;
    shownKey = key;
    Rebuild(shown);
  }

  /// <summary>
  /// Replaces the icons with one per status: fanned out along the row, or
  /// in a grid whose last cell becomes a "+N" count when they do not fit.
  /// </summary>
  void Rebuild(List<StatusInstance> statuses)
  {
    // Destroy is deferred to the end of the frame, so old and new icons exist side by side for
    // that frame. `slots` holds only the new ones.
    foreach (GameObject old in slots)
      if (old != null) Destroy(old);
    slots.Clear();

    int total = statuses.Count;
    if (total == 0) return;

    // The fan: icons overlap once there are too many, so the whole set
    // fits the row's width.
    if (fan)
    {
      // With several icons, step is capped so the last one ends at the width. Example: width 100,
      // size 22, five statuses: (100 - 22) / 4 = 19.5, which is less than 25, so the icons
      // overlap. With one icon there is no spacing to divide, and dividing by total - 1 would
      // divide by zero.
      float step = total == 1 ? size + gap : Mathf.Min(size + gap, (width - size) / (total - 1));
      // Right-aligned, the set's span of size + step * (total - 1) is pushed against the right
      // edge. When the set is too wide for the row, startX is 0 either way.
      float startX = alignRight ? width - (size + step * (total - 1)) : 0;
      for (int i = 0; i < total; i++)
        slots.Add(Icon(statuses[i], new Vector2(startX + i * step, 0), i));
      return;
    }

    int capacity = cols * rows;

    // One slot short of `statuses` once there are more: the last cell
    // becomes the count.
    int icons = total <= capacity ? total : capacity - 1;
    for (int i = 0; i < icons; i++)
      slots.Add(Icon(statuses[i], Cell(i), i));
    if (total > capacity)
      slots.Add(More(statuses.Skip(icons).ToList(), Cell(capacity - 1)));
  }

  /// <summary>The position of grid cell i: rows grow down, or up, and a
  /// right-aligned row is packed against the right edge.</summary>
  Vector2 Cell(int i)
  {
    int col = i % cols, row = i / cols;
    float x = col * (size + gap);
    if (alignRight)
    {
      // Counts cells on this row from buffer, not from the statuses passed to Rebuild. Both hold
      // the same number of entries, because LateUpdate builds `shown` from `buffer` just before
      // Rebuild. In overflow, the last row's "+N" cell is still placed as if every status had its
      // own cell, since onRow is capped by cols.
      int onRow = Mathf.Min(cols, buffer.Count - row * cols);
      // The trailing gap is added back so the rightmost cell ends flush at the width. Example:
      // width 100, size 22, gap 3, three icons on the row: col 0 lands at 100 - 75 + 3 = 28, and
      // col 2 ends at 28 + 50 + 22 = 100.
      x = width - (onRow - col) * (size + gap) + gap;
    }
    return new Vector2(x, (up ? -row : row) * (size + gap));
  }

  GameObject Icon(StatusInstance s, Vector2 at, int index)
  {
    string kind = KindOf(s);
    Image back = Slot("Status_" + s.Header.Id, at, index);
    DressBack(back, kind);

    Image icon = PackBattleHud.AddImage(back.rectTransform, "Icon");
    icon.sprite = SigilIconLibrary.GetStatusIcon(s.Header.Id);
    icon.preserveAspect = true;
    PackBattleHud.Stretch(icon.rectTransform, inset, inset, inset, inset);

    // A count is bottom-right, with an outline. Only where the status
    // really has one.
    if (s.RemainingTurns is int n && n > 0)
    {
      TMP_Text count = PackBattleHud.AddText(back.rectTransform, "Turns", spec["count"]);
      count.text = n.ToString();

      // A generous box anchored past the bottom-right corner, so the digit
      // sits at the icon's corner.
      RectTransform box = count.rectTransform;
      box.anchorMin = new Vector2(0.35f, -0.2f);
      box.anchorMax = new Vector2(1.25f, 0.45f);
      // The offsets are zeroed so the box is exactly the anchor rectangle, a fraction of the icon,
      // and scales with size.
      box.offsetMin = box.offsetMax = Vector2.zero;
      count.alignment = TextAlignmentOptions.BottomRight;

      if (spec["count"] == null)
      {
        count.fontSize = size * 0.55f;
        // Falls back to the font's own material when Look gives null, as it does for a font with
        // no material.
        count.fontSharedMaterial =
          HudText.Look(count.font, 0.35f, Color.black, 0, Color.clear, 0.15f) ?? count.fontSharedMaterial;
      }
    }

    // The status's tooltip on hover.
    GameObject iconGo = back.gameObject;
    iconGo.AddComponent<HudStatusHover>().Status = s;
    return iconGo;
  }

  /// <summary>The icon that gathers everything not drawn, under whatever the
  /// pack painted for it; a plain tinted frame when it did not. Its text is
  /// "+N".</summary>
  GameObject More(List<StatusInstance> rest, Vector2 at)
  {
    // Takes the rotation meant for the last grid cell, the cell this icon replaces.
    Image back = Slot("StatusMore", at, cols * rows - 1);

    HudFrame frame = pack.Frame(spec["more"]);
    if (frame != null) frame.Apply(back);
    else Default(back, new Color(0.07f, 0.08f, 0.11f, 0.92f), new Color(0.84f, 0.85f, 0.9f, 1));

    // Uses the `moreText` style, else the count's. The size falls back only when neither style is
    // given.
    TMP_Text text = PackBattleHud.AddText(back.rectTransform, "More", spec["moreText"] ?? spec["count"]);
    text.text = "+" + rest.Count;
    PackBattleHud.Stretch(text.rectTransform, 0, 0, 0, 0);
    text.alignment = TextAlignmentOptions.Center;
    if (spec["moreText"] == null && spec["count"] == null)
      text.fontSize = size * 0.5f;

    // Hovering it lists the names of what it gathers.
    GameObject moreGo = back.gameObject;
    moreGo.AddComponent<HudStatusHover>().Rest = rest;
    return moreGo;
  }

  Image Slot(string name, Vector2 at, int index)
  {
    Image back = PackBattleHud.AddImage((RectTransform) transform, name);
    back.raycastTarget = true;

    RectTransform rect = back.rectTransform;
    rect.anchorMin = rect.anchorMax = new Vector2(0, 1); // top-left
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.sizeDelta = new Vector2(size, size);
    // Anchored at the top-left with a centre pivot, so offset by half a size. The y is negated
    // because rows grow downward in UI space.
    rect.anchoredPosition = new Vector2(at.x + size * 0.5f, -at.y - size * 0.5f);

    // The optional per-slot rotation from the `rotate` list, wrapping
    // where the list is shorter than the row. The turn is about the icon's
    // own centre.
    if (rotations != null && rotations.Count > 0)
      rect.localRotation = Quaternion.Euler(0, 0, (float) rotations[index % rotations.Count]);
    return back;
  }

  /// <summary>
  /// The icon's backing, by what the status is: a frame the pack names for
  /// this kind under <c>frames</c>, or for all under <c>frame</c>, wins;
  /// otherwise a rounded square in the kind's colour, which the pack may
  /// override under <c>colors</c>.
  /// </summary>
  void DressBack(Image back, string kind)
  {
    JObject frames = spec["frames"] as JObject;
    // A kind-specific frame beats the shared `frame`. A null frame from the pack falls through to
    // the coloured square.
    HudFrame frame = pack.Frame(frames?[kind] ?? spec["frame"]);
    if (frame != null)
    {
      frame.Apply(back);
      return;
    }

    JObject colors = spec["colors"] as JObject;
    // The built-in colour for the kind is the fallback when `colors` names none.
    Color accent = pack.Color(colors?[kind],
      kind == "buff" ? BuffColour :
      kind == "debuff" ? DebuffColour : RuleColour);
    Default(back,
      Color.Lerp(accent, Color.black, 0.25f),
      Color.Lerp(accent, Color.white, 0.45f));
  }

  /// <summary>
  /// A rounded, sliced square in the given fill and border colours.
  /// </summary>
  void Default(Image back, Color fill, Color border)
  {
    back.sprite = HudFrames.PaintRounded(
      fill, fill, border, Color.clear,
      borderPx: 2, cornerPx: 5, gradient: false);
    back.type = Image.Type.Sliced;
    back.color = Color.white;
    back.pixelsPerUnitMultiplier = 1;
  }
}

/// <summary>
/// The tooltip for one status icon, or for the "+N" icon that gathers the
/// statuses not drawn.
/// </summary>
public sealed class HudStatusHover : MonoBehaviour, IHoverTarget, IPointerEnterHandler, IPointerExitHandler
{
  public StatusInstance Status;

  /// <summary>The statuses the "+N" icon gathers; its tooltip lists their
  /// names.</summary>
  public List<StatusInstance> Rest;

  BattleFinger finger;
  public BattleFinger Finger => finger;

  public void OnPointerEnter(PointerEventData eventData)
  {
    Show();
  }

  public void OnPointerExit(PointerEventData eventData)
  {
    Clear();
  }

  /// <summary>
  /// Shows the tooltip and points a finger at the icon.
  /// </summary>
  public void OnHovered()
  {
    Show();
    BattleFingersManager manager = BattleFingersManager.Instance;
    if (manager == null) return;
    manager.ClearAllFingers();
    // Other fingers are cleared first, so only this icon is pointed at.
    finger = manager.ShowFinger(null, (RectTransform)transform);
  }

  public void OnUnhovered()
  {
    if (finger != null) BattleFingersManager.Instance?.RemoveFinger(finger);
    finger = null;
    Clear();
  }

  /// <summary>
  /// Removes the finger when the icon goes away, so none is left pointing
  /// at where it stood.
  /// </summary>
  void OnDisable()
  {
    // OnUnhovered may never come when the icon is destroyed while hovered.
    if (finger != null) BattleFingersManager.Instance?.RemoveFinger(finger);
    finger = null;
  }

  void Show()
  {
    // A status's description, as overridden by its Lua where it does so,
    // else its plain description. The "+N" icon lists the names of what it
    // gathers instead.
    string description = null;
    if (Status?.Header?.Json != null)
    {
      // The Lua override wins. An empty result falls back to the JSON description.
      description = LuaJsonOverrides.GetDescription<StatusJson>(
          Status.Header, new StatusLua(Status));
      if (string.IsNullOrEmpty(description))
        description = Status.Header.Json.description;
    }
    else if (Rest != null && Rest.Count > 0)
    {
      description = string.Join(", ", Rest
        .Select(s => { string d = s.Header?.Json?.displayName; if (d == null) { StatusHeader h = s.Header; if (h == null) return null; d = h.Id; } return d; })
        .Where(n => !string.IsNullOrEmpty(n)));
    }
    // With nothing to say, nothing is shown and the current message stays.
    if (string.IsNullOrEmpty(description)) return;
    InfoBoxController.Instance?.SetHoverMessage(description);
    BattleInspectMenu.Instance?.ShowTooltip(description);
  }

  static void Clear()
  {
    InfoBoxController.Instance?.ClearHoverMessage();

    // The tooltip covered the inspect panel, so leaving puts it back.
    BattleInspectMenu.Instance?.ShowMetaData();
  }
}

/// <summary>The text styling shared between the status row and the move
/// list: one font table, one outline, declared once in the pack rather
/// than hard-coded where a screen happens to be laid out.</summary>
public static class HudText
{
  static readonly Dictionary<string, Material> Looks = new Dictionary<string, Material>();

  /// <summary>
  /// Applies a named text style: <c>font</c> and <c>size</c> (scaled by
  /// <paramref name="unit"/>), <c>color</c>, <c>italic</c> /
  /// <c>bold</c> / <c>underline</c>, <c>case</c> ("upper", "lower",
  /// "smallcaps"), <c>spacing</c> and <c>lineSpacing</c>, <c>align</c>,
  /// <c>wrap</c> and <c>ellipsis</c>, and an outline, glow, weight or
  /// shadow. Most missing keys leave that property alone.
  /// </summary>
  public static void Apply(TMP_Text text, JToken styleToken, HudPack pack, float unit = 1)
  {
    if (text == null || pack == null) return;
    JObject style = pack.TextStyle(styleToken);
    if (style == null) return;

    TMP_FontAsset font = pack.Font((string) style["font"]);
    // The material is swapped only when the font actually changes, so a look already applied to
    // the same font is kept.
    if (font != null && text.font != font)
    {
      text.font = font;
      text.fontSharedMaterial = font.material;
    }

    if (style["size"] != null)
    {
      float size = (float) style["size"] * unit;
      if (style["fit"] != null && (bool) style["fit"])
      {
        // Shrink to fit, down to `min`.
        text.enableAutoSizing = true;
        text.fontSizeMax = size;
        // With no `min`, text shrinks to half its size at most.
        text.fontSizeMin = style["min"] != null ? (float) style["min"] * unit : size * 0.5f;
      }
      else
      {
        text.enableAutoSizing = false;
        text.fontSize = size;
      }
    }

    if (style["color"] != null)
      text.color = pack.Color(style["color"], text.color);

    // Any case flag is cleared first, so a style without `case` removes an earlier one. Italic and
    // bold are kept unless named. Underline is always reset.
    FontStyles fontStyle = text.fontStyle & ~(FontStyles.UpperCase | FontStyles.LowerCase
                                            | FontStyles.SmallCaps);
    switch ((string) style["case"])
    {
      case "upper": fontStyle |= FontStyles.UpperCase; break;
      case "lower": fontStyle |= FontStyles.LowerCase; break;
      case "smallcaps": fontStyle |= FontStyles.SmallCaps; break;
    }
    if (style["italic"] != null)
      fontStyle = (bool) style["italic"] ? fontStyle | FontStyles.Italic : fontStyle & ~FontStyles.Italic;
    if (style["bold"] != null)
      fontStyle = (bool) style["bold"] ? fontStyle | FontStyles.Bold : fontStyle & ~FontStyles.Bold;
    fontStyle = style["underline"] != null && (bool) style["underline"]
      ? fontStyle | FontStyles.Underline : fontStyle & ~FontStyles.Underline;
    text.fontStyle = fontStyle;

    if (style["spacing"] != null) text.characterSpacing = (float) style["spacing"];
    if (style["lineSpacing"] != null) text.lineSpacing = (float) style["lineSpacing"];
    if (style["align"] != null) text.alignment = Align((string) style["align"], text.alignment);
    if (style["wrap"] != null) text.textWrappingMode = (bool) style["wrap"] ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
    if (style["ellipsis"] != null && (bool) style["ellipsis"]) text.overflowMode = TextOverflowModes.Ellipsis;

    // Outline, glow and weight for legibility over any background.
    float outline = style["outline"] != null ? (float) style["outline"] : 0;
    float glow = style["glow"] != null ? (float) style["glow"] : 0;
    float dilate = style["weight"] != null ? (float) style["weight"] : 0;
    // A shadow: [x, y] is the offset, each axis clamped to -1..1.
    JArray shadowPair = style["shadow"] as JArray;
    Vector2 shadow = shadowPair != null && shadowPair.Count >= 2
      ? new Vector2((float) shadowPair[0], (float) shadowPair[1])
      : Vector2.zero;

    if (outline > 0 || glow > 0 || dilate != 0 || shadow != Vector2.zero)
    {
      Color shadowColor = pack.Color(style["glowColor"] ?? style["shadowColor"],
        new Color(0, 0, 0, 0.8f));
      // A glow with no outline gets a thin outline in the glow's colour.
      if (glow > 0 && outline <= 0)
      {
        // Example: glow 0.5 gives outline 0.25. A glow of 0.8 clamps to 0.3.
        outline = Mathf.Clamp(glow * 0.5f, 0.2f, 0.3f);
        // The style is cloned before outlineColor is written, so the pack's shared style is left
        // unchanged.
        style = (JObject) style.DeepClone();
        style["outlineColor"] = style["glowColor"] ?? "#000000b4";
      }
      Color outlineColor = pack.Color(style["outlineColor"], Color.black);
      // One shared material per font and look, rather than an instance per
      // text.
      text.fontSharedMaterial = Look(text.font, outline, outlineColor, glow, shadowColor, dilate, shadow);
    }
  }

  /// <summary>
  /// A TextMeshPro look for the given font: a cached copy of its material
  /// with an outline, an underlay for glow or shadow, and face dilation as
  /// asked.
  /// </summary>
  public static Material Look(TMP_FontAsset font, float outline, Color outlineColor,
    float glow, Color glowColor, float dilate, Vector2 shadow = default)
  {
    if (font == null || font.material == null) return null;

    // Keyed on every parameter, so equal looks share one material. Materials are never freed, so
    // each distinct combination stays cached.
    string key = font.GetInstanceID() + "|" + outline + "|" + outlineColor + "|"
               + glow + "|" + glowColor + "|" + dilate + "|" + shadow;
    // A destroyed cached material compares as null and is rebuilt.
    if (Looks.TryGetValue(key, out Material look) && look != null) return look;

    Material fresh = new Material(font.material) { name = font.name + " (HUD look)" };
    if (outline > 0)
    {
      fresh.EnableKeyword(ShaderUtilities.Keyword_Outline);
      fresh.SetFloat(ShaderUtilities.ID_OutlineWidth, outline);
      fresh.SetColor(ShaderUtilities.ID_OutlineColor, outlineColor);
    }
    if (glow > 0 || shadow != Vector2.zero)
    {
      // The underlay carries both effects: a zero offset is a plain
      // surround, and a nudged one is the shadow.
      if (fresh.HasProperty(ShaderUtilities.ID_UnderlayColor))
      {
        fresh.EnableKeyword(ShaderUtilities.Keyword_Underlay);
        fresh.SetColor(ShaderUtilities.ID_UnderlayColor, glowColor);
        fresh.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, Mathf.Clamp(shadow.x, -1, 1));
        fresh.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, Mathf.Clamp(shadow.y, -1, 1));
        fresh.SetFloat(ShaderUtilities.ID_UnderlayDilate, Mathf.Clamp(glow, 0, 1));
        fresh.SetFloat(ShaderUtilities.ID_UnderlaySoftness, Mathf.Clamp(glow, 0, 1));
      }
    }
    if (dilate != 0) fresh.SetFloat(ShaderUtilities.ID_FaceDilate, dilate);

    Looks[key] = fresh;
    return fresh;
  }

  public static TextAlignmentOptions Align(string s, TextAlignmentOptions fallback)
  {
    switch (s)
    {
      case "left": return TextAlignmentOptions.Left;
      case "right": return TextAlignmentOptions.Right;
      case "center": return TextAlignmentOptions.Center;
      case "top-left": return TextAlignmentOptions.TopLeft;
      case "top": return TextAlignmentOptions.Top;
      case "top-right": return TextAlignmentOptions.TopRight;
      case "bottom-left": return TextAlignmentOptions.BottomLeft;
      case "bottom": return TextAlignmentOptions.Bottom;
      case "bottom-right": return TextAlignmentOptions.BottomRight;
      default: return fallback;
    }
  }
}
