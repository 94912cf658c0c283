using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The pack's "foe" annotation: hp and charge readouts on their own canvas,
/// parented under the foe's under-anchor, replacing the vanilla under bars.
/// </summary>
public sealed class HudFoeTag : MonoBehaviour
{
    public Transform HpFill;
    /// The charge bar's two fills: "Fill" over "CpFill".
    public Transform ChargeFill;
    public Transform ChargeCpFill;
    public TMPro.TMP_Text Hp, Seconds, Action, Name;
    BattleUnit unit;
    BattleActor view;
    Canvas canvas;
    int baseOrder;

    /// Hang the readout under the unit's under-anchor. The spec's offset moves
    /// it in resolution pixels (y down); "rotate" tilts it per grid cell, and
    /// "order" sets its sorting order (600 by default).
    public static HudFoeTag Build(BattleActor view, BattleUnit unit, JObject spec, HudPack pack)
    {
        var under = view.underAnchor;
        var cam = BattleStage.HudCamera;
        // World units per LAYOUT resolution pixel.
        float pix = cam != null && cam.orthographic ? (cam.orthographicSize * 2f / 1080f) : 0.01f;
        var size = PackBattleHud.Vec(spec["size"], new Vector2(160, 40));
        var offset = PackBattleHud.Vec(spec["offset"], default);
        var go = new GameObject("HudFoeTag", typeof(RectTransform), typeof(Canvas)) { layer = under.gameObject.layer };
        go.transform.SetParent(under, false);
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = size; rt.pivot = new Vector2(.5f, 1f);   // top-centre under the unit
        // The anchor's own scale is divided out so the tag keeps its pixel size.
        float sx = Mathf.Max(1e-5f, under.lossyScale.x);
        rt.localScale = new Vector3(pix / sx, pix / sx, 1);
        // Offset y is negated because spec pixels run down and local y runs up.
        rt.localPosition = new Vector3(offset.x * (pix / sx), -offset.y * (pix / sx), 0);
        // `rotate`: tilt angles in degrees, picked by the unit's grid cell.
        if (spec["rotate"] is JArray cells && cells.Count > 0)
            rt.localRotation = Quaternion.Euler(0, 0, (float)cells[Mathf.Abs(unit.Position.Column * 3 + unit.Position.Row) % cells.Count]);
        var c = go.GetComponent<Canvas>();
        c.renderMode = RenderMode.WorldSpace;
        c.worldCamera = cam;
        c.overrideSorting = true;
        // The tag carries the body's sorting layer so its order can float it
        // over the sprite.
        if (view.spriteRenderer != null) c.sortingLayerID = view.spriteRenderer.sortingLayerID;
        c.sortingOrder = spec["order"] != null ? (int)spec["order"] : 600;
        var tag = go.AddComponent<HudFoeTag>();
        // The spec order is remembered as the floor LateUpdate never goes below.
        tag.baseOrder = c.sortingOrder;
        tag.unit = unit; tag.view = view; tag.canvas = c;
        var frame = PackBattleHud.AddImage(rt, "Frame");
        PackBattleHud.Stretch(frame.rectTransform, 0, 0, 0, 0);
        var frameSpec = pack.Frame(spec["frame"]);
        if (frameSpec != null) frameSpec.Apply(frame);
        else frame.enabled = false;
        // Parts: name/hp/charge labels + the two bars' container/fill pairs
        // (hidden unless the part has a rect).
        var parts = spec["parts"] as JObject ?? new JObject();
        tag.Name = Text(rt, "Name", parts["name"], pack, unit.UnitName);
        tag.Hp = Text(rt, "Hp", parts["hp"], pack, "");
        tag.Action = Text(rt, "Action", parts["charge"], pack, "");
        tag.Seconds = Text(rt, "Seconds", parts["ready"], pack, "");
        tag.HpFill = Bar(rt, "HpBar", parts["hpBar"], pack, out _);
        // The charge bar alone hands out its second fill; the hp bar's is discarded.
        tag.ChargeFill = Bar(rt, "ChargeBar", parts["readyBar"], pack, out tag.ChargeCpFill);
        // The unit's status badges in a row.
        if (parts["status"] is JObject statusRow) HudStatusRow.Add(rt, statusRow, unit, pack);
        PackBattleHud.AddStaticTexts(rt, parts["labels"] as JArray);
        // The vanilla under bars of THIS actor's anchor stay off while the tag
        // replaces them.
        under.gameObject.AddComponent<HudKeepOff>()
             .Bind(under, "UnderBar", "UnderBarGhost", "ChargeBar", "ChargeBarGhost");
        return tag;
    }

    static TMPro.TMP_Text Text(RectTransform root, string name, JToken spec, HudPack pack, string value)
    {
        var t = PackBattleHud.AddText(root, name, (spec as JObject)?["text"]);
        t.text = value;
        PackBattleHud.Fit(t, (spec as JObject)?["text"]);
        // A part with a "rect" is placed there; without one it stays hidden.
        if (spec is JObject ts && ts["rect"] != null)
        {
            PackBattleHud.PlacePart(t.rectTransform, ts["rect"], 0f);
            PackBattleHud.TextBack(t.transform, ts);
            if (ts["pad"] != null) { var pd = PackBattleHud.Pad(ts["pad"]); t.margin = new Vector4(pd.x, pd.y, pd.z, pd.w); }
        }
        else t.enabled = false;
        // The part's text color is kept live.
        if (spec is JObject tsc && pack.TextStyle(tsc["text"])?["color"] is { } pc)
            t.gameObject.AddComponent<HudKeepColor>().Bind(t, pack.Color(pc, t.color));
        return t;
    }

    static Transform Bar(RectTransform root, string name, JToken spec, HudPack pack, out Transform cp)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(root, false);
        // Each bar stamps its own rect entry; without one it stays hidden.
        if ((spec as JObject)?["rect"] is { } barRect) PackBattleHud.PlacePart(rt, barRect, 0f);
        else go.SetActive(false);
        var bg = PackBattleHud.AddImage(rt, "Container");
        PackBattleHud.Stretch(bg.rectTransform, 0, 0, 0, 0);
        var bgSpec = pack.Frame((spec as JObject)?["frame"]);
        // No frame falls back to a 55% black backing.
        if (bgSpec != null) bgSpec.Apply(bg); else bg.color = new Color(0, 0, 0, 0.55f);
        // "inset" (px) shrinks the fill box inside the container.
        float inset = (spec as JObject)?["inset"] != null ? (float)(spec as JObject)["inset"] : 0;
        Image MakeFill(string n)
        {
            var f = PackBattleHud.AddImage(rt, n);
            var fr = f.rectTransform;
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            fr.pivot = new Vector2(0, 0.5f);
            // Stretched between the insets with a left-middle pivot.
            fr.offsetMin = new Vector2(inset, inset); fr.offsetMax = new Vector2(-inset, -inset);
            return f;
        }
        // Created first so the Fill, added after, paints over CpFill.
        var cpFill = MakeFill("CpFill");
        var fill = MakeFill("Fill");
        if ((spec as JObject)?["fill"] != null)
        {
            // The fill color is kept live.
            fill.gameObject.AddComponent<HudKeepColor>().Bind(fill, pack.Color((spec as JObject)["fill"], Color.white));
        }
        cp = cpFill.transform;
        return fill.transform;
    }

    void LateUpdate()
    {
        if (unit == null || canvas == null) return;
        // Dead, removed or with a hidden body, the tag hides too; its order
        // stays at least 5 above the body sprite.
        bool on = unit.IsAlive() && !unit.IsRemovedFromBattle && (view == null || view.spriteRenderer == null || view.spriteRenderer.enabled);
        if (canvas.enabled != on) canvas.enabled = on;
        // Example: base 600 with a body at order 598 stays 600; a body at 700 lifts the tag to
        // 705.
        int o = view != null && view.spriteRenderer != null ? Mathf.Max(baseOrder, view.spriteRenderer.sortingOrder + 5) : baseOrder;
        if (canvas.sortingOrder != o) canvas.sortingOrder = o;
    }
}

/// <summary>
/// Keeps the named children of a transform inactive while this component is
/// alive.
/// </summary>
public sealed class HudKeepOff : MonoBehaviour
{
    Transform root;
    string[] names;
    /// <summary>
    /// Runs once at bind so the bars are off in the same frame.
    /// </summary>
    public void Bind(Transform r, params string[] n) { root = r; names = n; LateUpdate(); }
    void LateUpdate()
    {
        if (root == null) return;
        foreach (var n in names)
        {
            var c = root.Find(n);
            if (c != null && c.gameObject.activeSelf) c.gameObject.SetActive(false);
        }
    }
}
