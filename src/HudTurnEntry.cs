using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>An entry's frame follows HUD state: it reads who is acting, what a charge completes into,
/// and what crowd control is on its unit.</summary>
public sealed class HudTurnEntry : MonoBehaviour
{
    TurnEntry entry;
    JObject spec;
    HudPack pack;
    readonly List<(TMP_Text text, Color actual)> kept = new List<(TMP_Text, Color)>();
    Image frame;
    string state;

    public void Bind(TurnEntry e, JObject s, HudPack p)
    {
        entry = e;
        spec = s;
        pack = p;
    }

    void Start()
    {
        var content = entry.ContentWrapper;
        if (content == null) return;
        PackBattleHud.Stretch(content, 0, 0, 0, 0);
        if (content.Find("OffsetContainer") is RectTransform offset) PackBattleHud.Stretch(offset, 0, 0, 0, 0);
        frame = entry.Background;
        foreach (var selectable in GetComponentsInChildren<Selectable>(true))
            if (selectable.targetGraphic == frame)
            {
                // With the transition off, the selectable stops tinting the frame; the renderer
                // colour is reset to white to undo any tint already applied.
                selectable.transition = Selectable.Transition.None;
                frame.canvasRenderer.SetColor(Color.white);
            }
        var parts = spec["parts"] as JObject ?? new JObject();
        Part(entry.NameText, parts["name"]);
        Part(entry.ActionText, parts["action"]);
        Part(entry.TickText, parts["seconds"]);
        // A portrait can sit inside a disc: the picture is zoomed so that none of the disc's edge shows.
        if (entry.SpriteImage != null && parts["portrait"] is JObject shot)
        {
            var rt = entry.SpriteImage.rectTransform;
            if ((string)shot["shape"] == "circle")
            {
                var holder = new GameObject("HudPortrait", typeof(RectTransform), typeof(CanvasRenderer),
                    typeof(Image), typeof(Mask)).GetComponent<RectTransform>();
                holder.SetParent(rt.parent, false);
                // Taking the portrait's sibling index keeps the disc at the portrait's place in
                // the draw order.
                holder.SetSiblingIndex(rt.GetSiblingIndex());
                var back = holder.GetComponent<Image>();
                back.sprite = HudFrames.Circle();
                back.color = pack.Color(shot["back"], new Color(0, 0, 0, 0.3f));
                back.raycastTarget = false;
                // The masked disc's own sprite stays visible as the portrait's backdrop.
                holder.GetComponent<Mask>().showMaskGraphic = true;
                PackBattleHud.PlacePart(holder, shot["rect"], 0);
                rt.SetParent(holder, false);
                // The rect's size (items 2 and 3, defaulting to 48x48) is scaled by the zoom, so
                // the picture overfills the disc. Example: 48 x 1.4 = 67.2 px.
                var native = PackBattleHud.Vec(shot["rect"], 2, new Vector2(48, 48));
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                float zoom = shot["zoom"] != null ? (float)shot["zoom"] : 1.4f;
                rt.sizeDelta = native * zoom;
                rt.anchoredPosition = PackBattleHud.Vec(shot["offset"], Vector2.zero);
                if (shot["ring"] != null)    // a standing frame drawn over the face, at its place in the card
                {
                    var ring = PackBattleHud.AddImage(holder, "Ring");
                    PackBattleHud.Stretch(ring.rectTransform, 0, 0, 0, 0);
                    ring.transform.SetAsLastSibling();
                    pack.Frame(shot["ring"])?.Apply(ring);
                }
            }
            else PackBattleHud.PlacePart(rt, shot["rect"], 0);
            entry.SpriteImage.preserveAspect = true;
        }
        if (spec["rotate"] != null) content.localRotation = Quaternion.Euler(0, 0, (float)spec["rotate"]);
        // Running this now means the first frame is drawn with the right style, not the default
        // one.
        LateUpdate();   // paint the frame for the current state at once
    }

    void Part(TMP_Text text, JToken s)
    {
        if (text == null || !(s is JObject part)) return;
        if (part["visible"] != null && !(bool)part["visible"]) { text.gameObject.SetActive(false); return; }
        PackBattleHud.PlacePart(text.rectTransform, part["rect"], 0);
        text.margin = Vector4.zero;
        // The text's style is live: the engine keeps painting kind colours and range tints on it.
        HudText.Apply(text, part["text"], pack, 1f);
        var style = pack.TextStyle(part["text"]);
        // The colour is pinned only when the style defines one; otherwise the engine's tints stay.
        if (style?["color"] != null) text.gameObject.AddComponent<HudKeepColor>().Bind(text, pack.Color(style["color"], text.color));
    }

    string StateOf()
    {
        var forecast = entry.Forecast;
        var unit = forecast?.Unit;
        if (unit == null) return null;
        // The acting entry is the first child of the parent that carries a live forecast.
        bool acting = transform.parent != null && transform.parent.Cast<Transform>()
            .FirstOrDefault(t => t.TryGetComponent<TurnEntry>(out var te) && te.Forecast?.Unit != null) == transform;
        // The order sets priority: acting beats crowd control, which beats charge completion.
        if (acting && !unit.IsEnemy && forecast.Action == null) return "acting";
        if (forecast.CrowdControlStatus != null) return "cc";
        if (forecast.IsChargeCompletion && forecast.Action?.Source != null) return forecast.Action.Source.Type == ActionType.Spell ? "spell" : "skill";
        return unit.IsEnemy ? "foe" : "party";
    }

    void LateUpdate()
    {
        if (entry == null || frame == null) return;
        string want = StateOf();
        // Frames are reapplied only on a state change; a null state also counts as a state.
        if (want != state)
        {
            state = want;
            // A card is drawn by the frame named for its state; spells, skills and crowd control fall
            // back to the foe frame, and everything else to the default frame.
            var states = spec["frames"] as JObject;
            // A null state looks up the empty key, which normally misses and falls through to the
            // default frame.
            JToken named = states?[want ?? ""];
            if (named == null && (want == "spell" || want == "skill" || want == "cc")) named = states?["foe"];
            named ??= spec["frame"];
            var frame2 = pack.Frame(named?.ToString());
            if (frame2 != null) frame2.Apply(frame);
        }
        // Unless the spec tints by state, the frame's colour is held at white once per card.
        if ((string)spec["tint"] != "state" && frame.GetComponent<HudKeepColor>() == null)
            frame.gameObject.AddComponent<HudKeepColor>().Bind(frame, Color.white);
    }
}

/// <summary>Binds the box's side ring to the box: the HUD resizes and re-anchors the box, so the ring
/// re-reads it each frame.</summary>
public sealed class HudRingFollow : MonoBehaviour
{
    RectTransform ring, target;
    /// <summary>How much larger than the box the ring is drawn.</summary>
    const float Thickness = 6f;
    public void Bind(RectTransform r, RectTransform t) { ring = r; target = t; }

    void LateUpdate()
    {
        if (ring == null || target == null) return;
        ring.anchorMin = target.anchorMin;
        ring.anchorMax = target.anchorMax;
        ring.pivot = target.pivot;
        ring.anchoredPosition = target.anchoredPosition;
        ring.sizeDelta = target.sizeDelta + new Vector2(Thickness, Thickness);
        // Shifts by the pivot so that the ring stays centred on the box. Example: pivot (0,1)
        // moves it by (-3, +3).
        ring.anchoredPosition += new Vector2((ring.pivot.x - 0.5f) * Thickness, (ring.pivot.y - 0.5f) * Thickness);
    }
}
