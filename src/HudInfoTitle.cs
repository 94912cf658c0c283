using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;

/// <summary>The info box's title: the name of the hovered command, read live from the command's own
/// texts.</summary>
public sealed class HudInfoTitle : MonoBehaviour
{
    TMP_Text title, message;

    // Damage/healing is its own line — amount and colour — with the rest of the message under it;
    // the engine writes one line, so this splits it on the way out.
    TMP_Text damage, body;
    string damageFormat, healFormat;
    Color damageColour, healColour;
    string shownSource;
    static readonly Regex Amount = new Regex(
        @"\s*(Damage|Healing):\s*((?:<[^>]*>)*)\s*(\d[\d\-\u2013]*)\s*((?:<[^>]*>)*)\.?",
        RegexOptions.IgnoreCase);

    public void Bind(TMP_Text t, TMP_Text m) { title = t; message = m; }

    /// <summary>Binds the amount tag and the mirror text that shows the message without the amount;
    /// the tag's current colour is kept as the damage colour.</summary>
    public void BindDamage(TMP_Text tag, TMP_Text mirror, string format, string heal, Color healCol)
    {
        damage = tag;
        body = mirror;
        damageFormat = format;
        healFormat = heal;
        healColour = healCol;
        damageColour = tag.color;
    }

    void Mirror()
    {
        if (body == null || message == null) return;
        // The mirror is the one that shows: the engine's own line is hidden every frame.
        message.canvasRenderer.SetAlpha(0f);
        string text = message.text ?? "";
        // Re-parsing runs only when the source text changes.
        if (text == shownSource) return;
        shownSource = text;
        var match = Amount.Match(text);
        if (match.Success)
        {
            // The tag carries the amount in the damage or healing format and colour, and the body
            // loses the "Damage: n" part.
            string label = match.Groups[1].Value, tag = match.Groups[3].Value;
            bool healing = label.ToLowerInvariant() == "healing";
            // The format strings use {0} for the amount; a format with a different placeholder
            // throws here.
            damage.text = string.Format(healing ? healFormat : damageFormat, tag);
            damage.color = healing ? healColour : damageColour;
            // Trim removes the whitespace that the regex leaves around the removed part.
            body.text = text.Remove(match.Index, match.Length).Trim();
        }
        else
        {
            damage.text = "";
            body.text = text;
        }
    }

    void LateUpdate()
    {
        Mirror();
        if (title == null) return;
        string word = "";
        // Hover names are shown only while the message has text. With no message bound, the name
        // is always shown.
        if (message == null || !string.IsNullOrWhiteSpace(message.text))
        {
            var hover = BattleCursorNavigator.Instance != null ? BattleCursorNavigator.Instance.CurrentHover as MonoBehaviour : null;
            if (hover != null)
            {
                // A command button's name is its first text; anything else names itself in a "Name" child.
                if (hover.GetComponent<CommandButton>() != null)
                    word = hover.GetComponentInChildren<TMP_Text>(true)?.text ?? "";
                else if (hover.transform.Find("Name")?.GetComponent<TMP_Text>() is TMP_Text named)
                    word = named.text;
            }
        }
        if (title.text != word) title.text = word;   // assign only on change
    }
}

/// <summary>The arrow's tail: a sprite from the info box's bottom edge that leans towards the acting
/// unit's turn pointer, shown only while a unit is taking its turn.</summary>
public sealed class HudTail : MonoBehaviour
{
    RectTransform info, tail;
    float at, width;

    public void Bind(RectTransform box, JObject spec, HudPack pack)
    {
        info = box;
        at = spec["at"] != null ? (float)spec["at"] : 0.8f;     // along the box's edge
        width = spec["width"] != null ? (float)spec["width"] : 40f;
        var image = PackBattleHud.AddImage(box, "HudTail");
        image.sprite = pack.LoadSprite((string)spec["sprite"], Vector4.zero, false);
        image.color = Color.white;
        tail = image.rectTransform;
        tail.SetAsFirstSibling();
        tail.anchorMax = tail.anchorMin = new Vector2(at, 0f);
        tail.pivot = new Vector2(0.5f, 1f);
        tail.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().ignoreLayout = true;
        // The tail goes behind the box's own frame, so the two read as one outline.
        tail.SetSiblingIndex(0);
    }

    void LateUpdate()
    {
        if (tail == null) return;
        var battle = BattleController.Instance;
        var actor = battle != null && battle.isTakingTurn ? battle.currentUnit : null;
        var to = actor != null ? BattleStage.HudAnchor(actor, BattleAnchor.TurnPointer) : null;
        var canvas = info.GetComponentInParent<Canvas>()?.rootCanvas;
        bool on = to != null && canvas != null && info.gameObject.activeInHierarchy;
        if (tail.gameObject.activeSelf != on) tail.gameObject.SetActive(on);
        if (!on) return;
        var cam = BattleStage.HudCamera;
        Vector2 target = cam != null ? (Vector2)cam.WorldToScreenPoint(to.position) : (Vector2)to.position;
        // Overlay canvases need a null camera for the screen-to-local conversion.
        Camera ui = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(info, target, ui, out Vector2 local);
        // The tail's foot is just inside the box's edge, so the line enters under the border.
        Vector2 edge = new Vector2(Mathf.Lerp(info.rect.xMin, info.rect.xMax, at), info.rect.yMin + 10f);
        Vector2 delta = local - edge;
        // The tip stops short of the target, with a minimum length.
        float length = Mathf.Max(20, delta.magnitude - 30);
        tail.anchorMax = tail.anchorMin = new Vector2(at, 0f);
        tail.anchoredPosition = new Vector2(0f, 10f);
        tail.sizeDelta = new Vector2(width, length);
        // The +90 degrees is there because the pivot is at the top, so the sprite hangs downward
        // (-Y) at zero rotation; this turns it to point along the delta.
        tail.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg + 90f);
    }
}

/// <summary>
/// Extra horizontal padding for a box's edges. Not a layout component — positions are set where they
/// are needed, so this never fights a layout.
/// </summary>
public sealed class HudSidePad : MonoBehaviour { public float Pad; }
