using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The fight's command buttons. A command is a menu row you move to
/// and choose. The pack gives the row art: the idle frame, a lit state for the
/// row under the cursor, an off state for a row that cannot be chosen, and the
/// text each state says.</summary>
public sealed class HudCommand : MonoBehaviour
{
    Button button;
    TMP_Text label;
    Image frame;
    JObject spec;
    HudPack pack;
    int state = -1;

    /// <summary>
    /// Adds art, text styling and a state-tracking component to one command row. A row without a
    /// Button is left untouched, and the label is optional.
    /// </summary>
    public static void Dress(CommandButton command, JObject spec, HudPack pack)
    {
        if (!command.TryGetComponent(out Button button)) return;
        var label = command.GetComponentInChildren<TMP_Text>(true);
        var rect = (RectTransform)command.transform;

        // The card behind a row is the hover highlight. Leaving it lit on top
        // of our art makes a second, different hover state.
        if (button.targetGraphic is Image card && card != null && card.transform == command.transform)
            card.color = new Color(1, 1, 1, 0);
        // Colour tints would fight the pack's per-state art, so the button stops changing its own
        // look and this component swaps frames instead.
        button.transition = Selectable.Transition.None;

        var frame = PackBattleHud.AddImage(rect, "HudFrame");
        // First sibling so the frame draws behind the label and any other children of the row.
        frame.transform.SetAsFirstSibling();
        frame.raycastTarget = true;
        // Not laid out: the picture rotates, and a grid fighting a rotation is
        // what makes hover states look as if something moved.
        frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        PackBattleHud.Stretch(frame.rectTransform, 0, 0, 0, 0);

        if (label != null)
        {
            PackBattleHud.Stretch(label.rectTransform, 0, 0, 0, 0);
            // Padding scales with the row's unit, so at a unit of 2 each side gets 24.
            float padding = 12f * HudCommandLayout.UnitOf(command.transform);
            label.margin = new Vector4(padding, 0, padding, 0);
            label.alignment = TextAlignmentOptions.Center;
            HudText.Apply(label, spec["text"], pack, HudCommandLayout.UnitOf(command.transform));
        }

        // Rotation turns the whole row, label included, about the row's pivot.
        if (spec["rotate"] != null)
            rect.localRotation = Quaternion.Euler(0, 0, (float)spec["rotate"]);

        var hud = command.gameObject.AddComponent<HudCommand>();
        hud.button = button; hud.label = label; hud.frame = frame; hud.spec = spec; hud.pack = pack;
    }

    Image underline;

    void Underline(bool lit)
    {
        var under = spec["underline"] as JObject;
        if (under == null || label == null)
            return;

        if (underline == null)
        {
            underline = PackBattleHud.AddImage(label.rectTransform, "Underline");
            underline.color = pack.Color(under["color"], Color.white);
        }
        if (underline.gameObject.activeSelf != lit) underline.gameObject.SetActive(lit);
        if (!lit) return;

        // Against the glyphs, not the button.
        float unit = HudCommandLayout.UnitOf(transform);
        // A null check on the token avoids a cast exception, so a pack that leaves these out gets
        // 3 units of height and 4 of gap.
        float height = ((object)under["height"] != null ? (float)under["height"] : 3f) * unit;
        float gap = ((object)under["gap"] != null ? (float)under["gap"] : 4f) * unit;
        var bounds = label.textBounds;
        var bar = underline.rectTransform;
        bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 0.5f);
        bar.pivot = new Vector2(0.5f, 1f);
        bar.sizeDelta = new Vector2(bounds.size.x, height);
        // The label rect is centred on the row, so offsets are measured from its centre. The bar
        // hangs from its top edge just below the lowest glyph.
        bar.anchoredPosition = new Vector2(bounds.center.x - label.rectTransform.rect.center.x,
                                           bounds.min.y - label.rectTransform.rect.center.y - gap);
    }

    void LateUpdate()
    {
        var hovered = BattleCursorNavigator.Instance != null
            ? BattleCursorNavigator.Instance.CurrentHover as MonoBehaviour : null;
        // "Off" is a row that cannot be chosen.
        int next = !button.interactable ? 2 : hovered != null && hovered.gameObject == gameObject ? 1 : 0;
        Underline(next == 1);
        // The underline is refreshed every frame because the text bounds can move, but art and
        // text are reapplied only when the state changes.
        if (next == state) return;
        state = next;

        var child = next == 2 ? (spec["off"] ?? spec["frame"]) : next == 1 ? (spec["lit"] ?? spec["frame"]) : spec["frame"];
        var art = pack.Frame(child);
        // Without art the frame stays nearly invisible rather than disabled, so it still takes
        // raycasts.
        if (art != null) art.Apply(frame, HudCommandLayout.UnitOf(transform)); else frame.color = new Color(1, 1, 1, 0.001f);
        // Still the hit target: the art draws over the button graphic.
        frame.raycastTarget = true;

        if (label != null)
        {
            HudText.Apply(label, next == 2 ? (spec["offText"] ?? spec["text"]) : next == 1 ? (spec["litText"] ?? spec["text"]) : spec["text"], pack, HudCommandLayout.UnitOf(transform));
            // With no off text given, the normal text is dimmed to 45% alpha instead.
            if (next == 2 && spec["offText"] == null)
                label.color = new Color(label.color.r, label.color.g, label.color.b, 0.45f);
        }
    }
}
