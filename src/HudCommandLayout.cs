using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The command cloud as a layout: the spec's buttons under the `CommandMenu`,
/// placed at pack LAYOUT numbers (y down, resolution px): `list` = stack from
/// `origin`; `ring` = each button at its angle on a circle of `radius`;
/// `grid` = the first three commands across the whole row, the rest in columns.
/// </summary>
public sealed class HudCommandLayout : MonoBehaviour
{
    /// <summary>
    /// Fixed command order: buttons are collected in this sequence, so it is also the stacking
    /// order and the ring's default-angle order.
    /// </summary>
    static readonly string[] Order = { "ATTACK", "ABILITY", "ITEM", "DEF", "ROW", "STALL", "PASS" };
    readonly List<RectTransform> buttons = new List<RectTransform>();
    RectTransform menu;
    JObject spec;
    HudPack pack;
    Image frame;

    /// <summary>The spec's "frame" plates the whole cloud behind the buttons
    /// (bounds = the placed buttons + padding).</summary>
    public void Bind(RectTransform m, JObject s, HudPack p)
    {
        menu = m; spec = s; pack = p;
        // Our row coordinates decide placement: Unity's layout groups and
        // size fitters under the menu are switched off.
        foreach (var l in menu.GetComponentsInChildren<LayoutGroup>(true)) l.enabled = false;
        foreach (var csf in menu.GetComponentsInChildren<ContentSizeFitter>(true)) csf.enabled = false;
        foreach (var name in Order)
        {
            // Matched by exact GameObject name among all descendants, inactive ones included; a
            // name with no button is skipped, and a duplicate name yields only the first match.
            var b = menu.GetComponentsInChildren<CommandButton>(true).FirstOrDefault(c => c.name == name);
            if (b != null) buttons.Add(b.transform as RectTransform);
        }
        // SubCommands groups are normalized onto the menu's pivot.
        foreach (Transform child in menu)
        {
            if (!child.name.StartsWith("SubCommands")) continue;
            if (child is RectTransform sub) { sub.anchorMin = sub.anchorMax = menu.pivot; sub.pivot = menu.pivot; sub.anchoredPosition = Vector2.zero; sub.sizeDelta = Vector2.zero; }
        }
        // Without a "frame" entry the frame stays null and LateUpdate never plates the cloud.
        if (spec["frame"] != null)
        {
            frame = PackBattleHud.AddImage(menu, "HudMenuFrame");
            // First sibling so the plate paints behind every button.
            frame.transform.SetAsFirstSibling();
            frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            pack.Frame(spec["frame"])?.Apply(frame, UnitOf(menu));
        }
    }

    float Unit() => UnitOf(menu);

    /// Local units per target resolution pixel: on a WorldSpace canvas seen by
    /// an orthographic camera this is orthoSize*2/1080 divided by the canvas's
    /// vertical scale; everything else counts 1.
    public static float UnitOf(Transform t)
    {
        var canvas = t.GetComponentInParent<Canvas>(true)?.rootCanvas;
        // Screen Space canvases already measure one local unit per pixel, so 1 is returned; so
        // also for a missing canvas, a perspective camera or a zero scale.
        if (canvas == null || canvas.renderMode != RenderMode.WorldSpace) return 1;
        var cam = canvas.worldCamera;
        float scaleY = canvas.transform.lossyScale.y;
        if (cam == null || !cam.orthographic || scaleY <= 0) return 1;
        // Example: orthographic size 5.4 on a canvas of scale 0.01 gives 10.8/1080/0.01 = 1 unit
        // per pixel.
        return cam.orthographicSize * 2f / 1080f / scaleY;
    }

    void LateUpdate()
    {
        // Nothing is placed before Bind has run.
        if (menu == null) return;
        var u = Unit();
        var size = PackBattleHud.Vec(spec["size"], new Vector2(240, 44));
        float spacing = spec["spacing"] != null ? (float)spec["spacing"] : 6;
        var origin = PackBattleHud.Vec(spec["origin"], default);
        var layout = (string)spec["layout"] ?? "list";
        // Only shown commands take a place in the cloud.
        var shown = buttons.Where(b => b != null && b.gameObject.activeSelf && b.parent.gameObject.activeSelf).ToList();
        var placed = new List<(RectTransform rb, Vector2 pos, Vector2 size)>();
        if (layout == "ring")
        {
            var ring = spec["ring"] as JObject ?? new JObject();
            float radius = ring["radius"] != null ? (float)ring["radius"] : 120;
            var pivot = PackBattleHud.Vec(ring["offset"], default);
            // ring.center "acting" re-aims the wheel at whoever has the turn:
            // the hud anchor in LAYOUT resolution px from the live menu.
            if ((string)ring["center"] == "acting")
            {
                var battle = BattleController.Instance;
                var actor = battle != null && battle.isTakingTurn ? battle.currentUnit : null;
                var anchor = actor != null ? BattleStage.HudAnchor(actor, BattleAnchor.Root) : null;
                // The anchor's position in menu space is divided by u to turn it back into layout
                // pixels; the 1e-6 floor keeps a zero unit from dividing by zero.
                if (anchor != null) pivot += (Vector2)menu.InverseTransformPoint(anchor.position) / Mathf.Max(1e-6f, u);
            }
            else pivot += PackBattleHud.Vec(ring["center"], default);
            // ring.angles per command (unlisted ones keep the 180-50*i
            // defaults) and spec.sizes per command.
            var angles = ring["angles"] as JObject;
            int di = 0;
            foreach (var rb in shown)
            {
                // The default angle counts only shown buttons, so hiding one shifts the rest: 180,
                // 130, 80 degrees for the first three.
                float deg = angles?[rb.name] != null ? (float)angles[rb.name] : 180 - 50 * di;
                di++;
                float a = deg * Mathf.Deg2Rad;
                var s = PackBattleHud.Vec((spec["sizes"] as JObject)?[rb.name], size);
                // Angles run counter-clockwise from +x with y up here, unlike the y-down list
                // layout.
                placed.Add((rb, pivot + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, s));
            }
        }
        else
        {
            float y = 0;   // cursor in layout space, y down
            // rowShift: per-row horizontal offsets.
            float rowShift = spec["rowShift"] != null ? (float)spec["rowShift"] : 0;
            int ro = 0;
            // "grid": the first three commands each across the whole row, the
            // rest in columns below.
            var listed = layout == "grid"
                ? shown.Where(c => c.name == "ATTACK" || c.name == "ABILITY" || c.name == "ITEM").ToList()
                : shown;
            foreach (var rb in listed)
            {
                // Each row's centre is half a size in from the cursor; rowShift staggers row n by
                // n*rowShift, e.g. 10 gives 0, 10, 20.
                placed.Add((rb, new Vector2(size.x * 0.5f + ro * rowShift, -y - size.y * 0.5f), size));
                y += size.y + spacing;
                ro++;
            }
            if (layout == "grid")
            {
                var rest = shown.Except(listed).ToList();
                int grid = spec["columns"] != null ? (int)spec["columns"] : 2;
                // Columns share the row width: size.x 240, spacing 6, two columns gives (240-6)/2
                // = 117 px each.
                float gw = (size.x - spacing * (grid - 1)) / grid;
                for (int k = 0; k < rest.Count; k++)
                {
                    int col = k % grid;
                    // A new grid row starts at every column 0 after the first cell; ro keeps
                    // counting from the full-width rows so the stagger continues.
                    if (k > 0 && col == 0) { y += size.y + spacing; ro++; }
                    placed.Add((rest[k], new Vector2(col * (gw + spacing) + gw * 0.5f + ro * rowShift, -y - size.y * 0.5f),
                        new Vector2(gw, size.y)));
                }
            }
        }
        var rect = menu.rect;
        // List-like clouds grow from the menu's top-left corner; the ring
        // centres on the menu's own origin.
        Vector2 plane = layout == "ring" ? Vector2.zero : new Vector2(rect.xMin, rect.yMax);
        Vector2 lo = Vector2.positiveInfinity, hi = Vector2.negativeInfinity;
        foreach (var (rb, pos, s) in placed)
        {
            // Centred anchors and pivot; units are TARGET RESOLUTION pixels
            // scaled by u into the menu's local space.
            rb.anchorMin = rb.anchorMax = new Vector2(.5f, .5f);
            rb.pivot = new Vector2(0.5f, 0.5f);
            // Layout y is already negated above, so this adds layout pixels scaled by u to the
            // corner.
            var c = plane + (origin + pos) * u;
            // Buttons nested in a sub-group are offset by that group's position so they land at
            // the same menu-space point.
            Vector2 parentOrigin = rb.parent == menu ? Vector2.zero : (Vector2)rb.parent.localPosition;
            Vector2 targetAnchored = c - parentOrigin;
            // Only changed positions are set.
            if ((((Vector2)rb.localPosition) - targetAnchored).sqrMagnitude > 1e-8f)
                rb.localPosition = new Vector3(targetAnchored.x, targetAnchored.y, rb.localPosition.z);
            rb.sizeDelta = s * u;
            // Bounds are gathered in menu space across all placed buttons for the frame below.
            lo = Vector2.Min(lo, c - s * u * 0.5f);
            hi = Vector2.Max(hi, c + s * u * 0.5f);
        }
        // With no shown buttons the bounds stay infinite, so the frame is left untouched.
        if (frame != null && placed.Count > 0)
        {
            var pad = PackBattleHud.Pad(spec["padding"]) * u;
            // Top-left pivot at the bounds' top-left corner.
            var fr = frame.rectTransform;
            fr.anchorMax = fr.anchorMin = new Vector2(0.5f, 0.5f);
            fr.pivot = new Vector2(0, 1);
            // Pad is read as left, top, right, bottom: x and y widen the top-left corner, z and w
            // add to the far sides.
            fr.localPosition = new Vector3(lo.x - pad.x, hi.y + pad.y, 0);
            fr.sizeDelta = new Vector2(hi.x - lo.x + pad.x + pad.z, hi.y - lo.y + pad.y + pad.w);
        }
    }
}
